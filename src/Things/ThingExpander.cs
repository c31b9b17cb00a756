using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TalroTix.Things;

/// <summary>
/// Expands a <see cref="ThingDefinition"/> library into the DEFINE clauses the executor deploys.
///
/// It reports problems instead of failing on the first one: every resolution error is recorded with
/// the <c>line</c>/<c>column</c> to underline and expansion continues. Only structural problems that
/// make any deployment impossible (unknown Thing, a template named as the root, a cycle) stop
/// expansion, because there is nothing else worth expanding.
/// </summary>
public static class ThingExpander
{
    public static ThingExpansion Expand(string rootName, IReadOnlyDictionary<string, ThingDefinition> library)
    {
        ArgumentNullException.ThrowIfNull(rootName);
        ArgumentNullException.ThrowIfNull(library);

        var run = new Run(rootName, library);
        return run.Expand();
    }

    /// <summary>
    /// SHA-256 of a child's rendered MQTT-Flow code, as lower-case hex over UTF-8.
    /// </summary>
    internal static string ContentHash(string code) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(code)));

    /// <summary>
    /// The root-relative reference a <c>WITH DISABLE</c> entry names for the clause at
    /// <paramref name="chain"/> (root first): the instance names below the root and the clause,
    /// dotted, as a descendant reference is written.
    /// </summary>
    internal static string DisableReference(IReadOnlyList<string> chain, string clause) =>
        string.Join('.', chain.Skip(1).Append(clause));

    /// <summary>A param value, with the reference kind it was resolved as.</summary>
    private sealed record Resolved(string Value, ThingClauseKind? ReferenceKind, bool Failed = false, bool FromReference = false)
    {
        /// <summary>
        /// Whether this value is a reference: either this instance resolved it itself (its own
        /// reference param), or it was copied from one that did (<c>FromReference</c>, inherited or
        /// passed along).
        /// </summary>
        public bool IsProtected => ReferenceKind.HasValue || FromReference;
    }

    /// <summary>
    /// One expanded instance of a Thing. <c>Path</c> is its address, overridable with the reserved
    /// <c>path</c> argument.
    /// </summary>
    private sealed class Instance
    {
        public Instance(string name, Instance? parent, ThingDefinition definition, string? template)
        {
            Name = name;
            Parent = parent;
            Definition = definition;
            Template = template;
            Chain = parent is null ? [name] : [.. parent.Chain, name];
        }

        public string Name { get; }
        public Instance? Parent { get; }
        public ThingDefinition Definition { get; }
        public string? Template { get; }
        public string Path { get; set; } = string.Empty;
        public Dictionary<string, Resolved> Params { get; } = new(StringComparer.Ordinal);
        public List<ExpandedChild> Children { get; } = [];
        public List<Instance> Instances { get; } = [];

        /// <summary>Every name in the chain, parent-first: [PLANT, LINE1].</summary>
        public List<string> Chain { get; }

        public string ChainText => string.Join('/', Chain);

        public ExpandedInstance ToTree() => new(
            Name, ChainText, Template, Path,
            Params.Where(p => !p.Value.Failed).ToDictionary(p => p.Key, p => p.Value.Value, StringComparer.Ordinal),
            Children, Instances.Select(i => i.ToTree()).ToList());
    }

    private sealed record ChildSource(ExpandedChild Child, ThingDefinition Definition, ThingEntityClause Clause);

    private sealed class Run(string rootName, IReadOnlyDictionary<string, ThingDefinition> library)
    {
        private static readonly Regex WholePlaceholder = new(@"^\{\{([A-Za-z_][A-Za-z0-9_]*)\}\}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex SingleBrace = new(@"(?<![{\\])\{([A-Za-z_][A-Za-z0-9_]*)\}(?!\})", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex EndpointHost = new("WITH (?:IP|HOST) \"([^\"]*)\"", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex EndpointPort = new(@"WITH PORT (\d+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex EndpointSlave = new(@"WITH SLAVE_ID (\d+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private readonly string _rootName = rootName;
        private readonly IReadOnlyDictionary<string, ThingDefinition> _library = library;
        private readonly List<ThingDiagnostic> _diagnostics = [];
        private readonly HashSet<(string Thing, int Line, int Column, string Message)> _warned = [];
        private readonly SortedSet<string> _uses = new(StringComparer.Ordinal);
        private readonly List<ChildSource> _children = [];
        private readonly List<(string Thing, string Param)> _declared = [];
        private readonly HashSet<(string Thing, string Param)> _used = [];
        private readonly List<string> _templateStack = [];

        public ThingExpansion Expand()
        {
            var root = BuildRoot();
            if (root is not null)
            {
                ExpandInstance(root);
                WarnUnusedParams();
                WarnSharedEndpoints();
            }

            // Children are ordered by their kind's place in the deployment order, stable within
            // each kind.
            var children = _children.Select(c => c.Child).OrderBy(c => IndexOfKind(c.Kind)).ToList();

            return new ThingExpansion(_rootName, children, root?.ToTree(), _diagnostics, _uses);
        }

        /// <summary>The position of a kind in the deployment order, putting any kind that is not in it last.</summary>
        private static int IndexOfKind(ThingClauseKind kind)
        {
            for (var i = 0; i < ThingExpansion.DeployOrder.Count; i++)
            {
                if (ThingExpansion.DeployOrder[i] == kind)
                {
                    return i;
                }
            }

            return ThingExpansion.DeployOrder.Count;
        }

        /// <summary>Resolves the root Thing, whose <c>DEFINE THING NAME OF TEMPLATE</c> chain supplies the params.</summary>
        private Instance? BuildRoot()
        {
            if (!_library.TryGetValue(_rootName, out var root))
            {
                Error(_rootName, null, null, 0, 0,
                    $"unknown Thing '{_rootName}'");
                return null;
            }

            if (root.IsTemplate)
            {
                Error(root.Name, null, null, root.Line, root.Column,
                    $"'{root.Name}' is a template; templates never deploy on their own. Add a root: DEFINE THING <name> OF {root.Name}");
                return null;
            }

            if (root.Of is null)
            {
                // A plain Thing at the top level: its own params, no template.
                var plain = new Instance(root.Name, null, root, null);
                // The plain root goes onto the template stack as well, so a child that names it
                // through OF is reported as a cycle.
                _templateStack.Add(root.Name);
                ResolvePlainRoot(plain);
                return plain;
            }

            var template = TemplateFor(root.Of, root, root.Line, root.Column);
            if (template is null)
            {
                return null;
            }

            var instance = new Instance(root.Name, null, template, template.Name);
            _templateStack.Add(template.Name);
            // Root params whose value is null become empty arguments, so they override the
            // template default with an empty string instead of leaving it unset.
            var arguments = root.Params.Select(p => new ThingArgument(p.Name, p.Value ?? string.Empty, p.Line, p.Column)).ToList();
            ResolveInstance(instance, arguments, caller: null, callSite: root, line: root.Line, column: root.Column);
            return instance;
        }

        /// <summary>Resolves an <c>OF &lt;template&gt;</c> name, recording it as used.</summary>
        private ThingDefinition? TemplateFor(string name, ThingDefinition callSite, int line, int column)
        {
            if (!_library.TryGetValue(name, out var template))
            {
                Error(callSite.Name, null, null, line, column,
                    $"OF names an unknown Thing '{name}'");
                return null;
            }

            if (!template.IsTemplate)
            {
                Error(callSite.Name, null, null, line, column,
                    $"OF names '{name}', which is not a template; mark it DEFINE THING TEMPLATE {name}");
                return null;
            }

            _uses.Add(template.Name);
            return template;
        }

        private void ResolvePlainRoot(Instance root)
        {
            var definition = root.Definition;
            root.Path = root.Name;
            foreach (var param in definition.Params)
            {
                var value = param.Value ?? string.Empty;
                if (param.Name == "path")
                {
                    // The reserved path param sets the Thing's path, as it does for an instance.
                    root.Path = value;
                    continue;
                }

                Declare(definition.Name, param.Name);
                root.Params[param.Name] = param.IsReference
                    ? ResolveReferenceValue(value, param.ReferenceKind!.Value, root, definition, param.Line, param.Column, param.Name)
                    : new Resolved(value, null);
            }
        }

        /// <summary>
        /// Binds an instance's arguments (plus inherited and defaulted params) to a template and
        /// resolves its path, which is itself overridable with the reserved <c>path</c> argument.
        /// Assumes <paramref name="instance"/>’s parent is already resolved.
        /// </summary>
        private void ResolveInstance(
            Instance instance,
            IReadOnlyList<ThingArgument> arguments,
            Instance? caller,
            ThingDefinition callSite,
            int line,
            int column)
        {
            var template = instance.Definition;
            // Each argument's value is substituted once, in the scope it was written in, and its
            // Resolved kept so a param that receives it forwards the same source instead of
            // re-substituting: `reads, marker=LINE1_marker` passes the reference rather than
            // collapsing it to a name and losing its kind. null when substitution failed
            // (already diagnosed), so inheritance is not double-reported.
            var values = new Dictionary<string, (ThingArgument Arg, string? Text, Resolved? Source)>(StringComparer.Ordinal);
            foreach (var argument in arguments)
            {
                // "path" is reserved and is accepted even though no template declares it. Any
                // other argument name must match a declared param.
                if (argument.Name != "path" && !template.Params.Any(p => p.Name == argument.Name))
                {
                    Error(callSite.Name, instance.ChainText, null, argument.Line, argument.Column,
                        $"argument '{argument.Name}' is not a param of template '{template.Name}'");
                    continue;
                }

                var value = SubstituteArgument(argument, caller, callSite, instance);
                // The forwarded Resolved is looked up only when substitution succeeded. A failed
                // argument carries a null source, so it is not reported a second time through
                // inheritance.
                values[argument.Name] = (argument, value, value is null ? null : WholeReference(argument.Value, caller));
            }

            // A path argument that failed substitution falls back to the default path. The default
            // is the caller's path plus this instance's name, or just the name at the root; for
            // example PLANT/LINE1.
            instance.Path = values.TryGetValue("path", out var pathArg) && pathArg.Text is not null
                ? pathArg.Text
                : (caller is null ? instance.Name : $"{caller.Path}/{instance.Name}");

            foreach (var param in template.Params)
            {
                Declare(template.Name, param.Name);
                if (values.TryGetValue(param.Name, out var given))
                {
                    if (given.Text is null)
                    {
                        instance.Params[param.Name] = new Resolved(string.Empty, param.ReferenceKind, Failed: true);
                        continue;
                    }

                    instance.Params[param.Name] = given.Source is not null
                        ? PassReference(given.Source, param, template, callSite, instance, given.Arg)
                        : param.IsReference
                            ? ResolveReferenceValue(given.Text, param.ReferenceKind!.Value, caller, callSite, given.Arg.Line, given.Arg.Column, param.Name)
                            : new Resolved(given.Text, null);
                    continue;
                }

                if (param.Value is not null)
                {
                    // Reference defaults resolve against this instance.
                    instance.Params[param.Name] = param.IsReference
                        ? ResolveReferenceValue(param.Value, param.ReferenceKind!.Value, instance, template, param.Line, param.Column, param.Name)
                        : new Resolved(param.Value, null);
                    continue;
                }

                instance.Params[param.Name] = Inherit(instance, param, template, callSite, line, column);
            }
        }

        /// <summary>
        /// Walks up to the nearest enclosing instance that defined <paramref name="param"/>
        /// (no param of the required name is an error), requiring the kind to match when the
        /// param is a reference.
        /// </summary>
        private Resolved Inherit(Instance instance, ThingParam param, ThingDefinition template, ThingDefinition callSite, int line, int column)
        {
            for (var outer = instance.Parent; outer is not null; outer = outer.Parent)
            {
                if (outer.Params.TryGetValue(param.Name, out var inherited))
                {
                    _used.Add((outer.Definition.Name, param.Name));
                    // A plain param may inherit either a plain value or a reference. Only a
                    // reference param requires the same kind on both sides.
                    if (param.IsReference && inherited.ReferenceKind != param.ReferenceKind)
                    {
                        var given = inherited.ReferenceKind is { } supplied ? $"a reference param of kind {KindName(supplied)}" : "a plain param";
                        Error(callSite.Name, instance.ChainText, null, line, column,
                            $"required reference param '{param.Name}' ({KindName(param.ReferenceKind!.Value)}) of '{template.Name}' cannot inherit from {given} in '{outer.ChainText}': the kind must match");
                        return new Resolved(string.Empty, param.ReferenceKind, Failed: true);
                    }

                    // Inheriting keeps the value; an inherited reference stays protected so the
                    // rewrite leaves it alone.
                    return inherited with { ReferenceKind = param.ReferenceKind, FromReference = inherited.IsProtected };
                }
            }

            Error(callSite.Name, instance.ChainText, null, line, column,
                $"required param '{param.Name}' of '{template.Name}' is not supplied: pass it at the call site or declare it on an enclosing Thing");
            return new Resolved(string.Empty, param.ReferenceKind, Failed: true);
        }

        /// <summary>The reference form of a caller-side argument value, so a pass-through keeps its source.</summary>
        private Resolved? WholeReference(string value, Instance? caller)
        {
            if (caller is null)
            {
                return null;
            }

            var match = WholePlaceholder.Match(value);
            if (!match.Success)
            {
                return null;
            }

            var source = Lookup(caller, match.Groups[1].Value);
            // Only a whole "{{name}}" argument that names a protected, successfully resolved value
            // is forwarded as a reference. Anything else, such as "x{{name}}" or a plain value, is
            // substituted as text.
            if (source is null || !source.IsProtected || source.Failed)
            {
                return null;
            }

            return source;
        }

        /// <summary>
        /// Binding a reference to a reference param, located at the call site. The kind must match,
        /// for the same reason <see cref="Inherit"/> enforces it.
        /// </summary>
        private Resolved PassReference(Resolved source, ThingParam param, ThingDefinition template, ThingDefinition callSite, Instance instance, ThingArgument argument)
        {
            // A plain param receiving a reference, or a source with no kind, passes without a
            // check. The kind is only compared when both sides are references.
            if (param.IsReference && source.ReferenceKind is { } sourceKind && sourceKind != param.ReferenceKind)
            {
                Error(callSite.Name, instance.ChainText, null, argument.Line, argument.Column,
                    $"argument '{argument.Name}' passes a {KindName(sourceKind)} reference to reference param '{param.Name}' ({KindName(param.ReferenceKind!.Value)}) of '{template.Name}': the kind must match");
                return new Resolved(source.Value, param.ReferenceKind, Failed: true);
            }

            // The outer param may itself have received this from further out. Either way, what it
            // names is decided elsewhere, so it is passed on as it is.
            return new Resolved(source.Value, param.ReferenceKind, FromReference: true);
        }

        /// <summary>Substitutes one argument value in its caller’s scope, reporting positions in the argument's own text.</summary>
        private string? SubstituteArgument(ThingArgument argument, Instance? caller, ThingDefinition callSite, Instance instance)
        {
            // At the top level there is no caller, so every placeholder fails to resolve. The
            // message then explains that no placeholder is defined there.
            var substituted = Substitute(argument.Value, name => caller is null ? null : Lookup(caller, name));
            var ok = true;
            foreach (var (start, length, message) in substituted.Errors)
            {
                var scope = caller is null ? $"{message}: arguments of DEFINE THING {callSite.Name} OF {callSite.Of} are written at the top level, where no placeholder is defined" : message;
                if (argument.ValueColumn > 0)
                {
                    var column = argument.ValueColumn + start;
                    Error(callSite.Name, instance.ChainText, null, argument.Line, column, scope, column + length);
                }
                else
                {
                    // No value column: report at the argument itself.
                    Error(callSite.Name, instance.ChainText, null, argument.Line, argument.Column, scope);
                }

                ok = false;
            }

            if (!ok || substituted.Failed)
            {
                return null;
            }

            // The check runs after substitution, so a value brought in through a placeholder is
            // checked as well.
            if (substituted.Text.Contains("{{", StringComparison.Ordinal) || substituted.Text.Contains('"'))
            {
                Error(callSite.Name, instance.ChainText, null, argument.Line, argument.Column,
                    $"the value of argument '{argument.Name}' must not contain '\"', a line break or '{{{{'");
                return null;
            }

            return substituted.Text;
        }

        /// <summary>
        /// Resolves a reference param value: a bare identifier is a reference to an entity declared
        /// in <paramref name="scope"/> (or a global name); a dotted value is a descendant reference
        /// (<c>CHILD.ROUTE</c>), resolved against the scope and through each child instance's
        /// template until it reaches a clause of the required kind.
        /// </summary>
        private Resolved ResolveReferenceValue(
            string value, ThingClauseKind kind,
            Instance? scope, ThingDefinition site, int line, int column, string param)
        {
            var segments = value.Split('.');
            if (segments.Any(s => !ThingParser.IsIdentifier(s)))
            {
                Error(site.Name, scope?.ChainText, null, line, column,
                    $"reference param '{param}' value '{value}' is not an entity name");
                return new Resolved(value, kind, Failed: true);
            }

            // Root arguments have no scope, so a bare name is taken as a global name without any
            // check.
            if (scope is null)
            {
                // Top level: only globally-named entities exist, and a dotted path names none of them.
                if (segments.Length > 1)
                {
                    Error(site.Name, null, null, line, column,
                        $"reference '{value}' for param '{param}' does not resolve: arguments of DEFINE THING {site.Name} OF {site.Of} are written at the top level, where only global names exist");
                    return new Resolved(value, kind, Failed: true);
                }

                return new Resolved(value, kind);
            }

            // The first segment is not a child instance: a clause of this scope or a global name.
            if (FindInstance(scope.Definition, segments[0]) is null)
            {
                if (segments.Length == 1)
                {
                    var reference = scope.Definition.Clauses.FirstOrDefault(c => c.Name == value && c.Kind == kind);
                    if (reference is not null)
                    {
                        return new Resolved(ExpandedName(scope.Chain, reference.Name), kind);
                    }

                    // A local clause of the wrong kind is still a mistake, and deploying it would
                    // fail far from its cause.
                    var wrongKind = scope.Definition.Clauses.FirstOrDefault(c => c.Name == value);
                    if (wrongKind is not null)
                    {
                        Error(site.Name, scope.ChainText, null, line, column,
                            $"reference '{value}' for param '{param}' resolves to {KindName(wrongKind.Kind)} '{wrongKind.Name}', not {KindName(kind)}");
                        return new Resolved(value, kind, Failed: true);
                    }
                }

                if (segments.Length > 1)
                {
                    Error(site.Name, scope.ChainText, null, line, column,
                        $"reference '{value}' for param '{param}' does not resolve: '{segments[0]}' is not a child instance of '{scope.ChainText}'");
                    return new Resolved(value, kind, Failed: true);
                }

                return new Resolved(value, kind);
            }

            var outcome = ResolveDescendant(scope.Chain, scope.Definition, segments, kind, ThingReferenceMember.None, value);
            if (outcome.Outcome == ThingReferenceOutcome.Error)
            {
                Error(site.Name, scope.ChainText, null, line, column, "reference param '" + param + "': " + outcome.Error);
                return new Resolved(value, kind, Failed: true);
            }

            return new Resolved(outcome.Text!, kind);
        }

        private ThingReferenceResolution ResolveReference(Instance scope, string reference, ThingClauseKind? kind, ThingReferenceMember member)
        {
            var segments = reference.Split('.');
            if (FindInstance(scope.Definition, segments[0]) is not null)
            {
                return ResolveDescendant(scope.Chain, scope.Definition, segments, kind, member, reference);
            }

            // A local clause of the required kind shadows a global of the same name; otherwise the
            // reference names a global.
            var local = scope.Definition.Clauses.FirstOrDefault(c => c.Name == segments[0] && KindMatches(c.Kind, kind));
            // With no member allowed, a dotted name whose head is a local clause is treated as a
            // global name rather than as a local member.
            if (local is null || (member == ThingReferenceMember.None && segments.Length > 1))
            {
                return new ThingReferenceResolution(ThingReferenceOutcome.Global, reference);
            }

            return new ThingReferenceResolution(ThingReferenceOutcome.Local, Join(ExpandedName(scope.Chain, local.Name), segments, 1));
        }

        /// <summary>
        /// Resolves a dotted reference: the leading segments name instances (resolved through each
        /// instance's template until one reaches the instance that declares the entity), then the
        /// next segment names its entity of <paramref name="kind"/>. A member part (<c>.COUNTER</c>)
        /// rides one segment further out. Supports any nesting depth, e.g. <c>LINE1.UNIT_A.ROUTE</c>.
        /// </summary>
        private ThingReferenceResolution ResolveDescendant(
            IReadOnlyList<string> chain, ThingDefinition definition, string[] segments,
            ThingClauseKind? kind, ThingReferenceMember member, string reference)
        {
            // A copy is made so that extending the chain while descending never changes the
            // caller's Chain.
            var descentChain = new List<string>(chain);
            var current = definition;
            var index = 0;
            while (index < segments.Length)
            {
                var child = FindInstance(current, segments[index]);
                if (child is null)
                {
                    break;
                }

                // The instance's template is re-looked up in the library because descendant
                // references walk the definitions, not the expanded instances. This also works for
                // an instance that failed to expand.
                if (!_library.TryGetValue(child.Template, out var childDefinition) || !childDefinition.IsTemplate)
                {
                    return Unresolved(reference, $"instance '{child.Name}' has no template '{child.Template}'");
                }

                descentChain.Add(child.Name);
                current = childDefinition;
                index++;
            }

            var instanceChain = string.Join('/', descentChain);
            var expected = kind is { } k ? KindName(k) : "entity";
            if (index >= segments.Length)
            {
                return Unresolved(reference, $"'{reference}' names the instance '{instanceChain}', not {Article(expected)} {expected}");
            }

            var local = segments[index];
            var entity = current.Clauses.FirstOrDefault(c => c.Name == local && KindMatches(c.Kind, kind));
            if (entity is null)
            {
                return Unresolved(reference, $"descendant reference '{reference}' does not resolve: '{instanceChain}' has no {expected} '{local}'");
            }

            // Any segments after the entity form the member part; Join appends them to the
            // expanded name. For example, LINE1.UNIT_A.ROUTE.COUNTER becomes
            // PLANT_LINE1_UNIT_A_ROUTE.COUNTER.
            var hasMember = index + 1 < segments.Length;
            if (member == ThingReferenceMember.None && hasMember)
            {
                return Unresolved(reference, $"descendant reference '{reference}' does not resolve: {expected} '{local}' in '{instanceChain}' takes no member part");
            }

            if (member == ThingReferenceMember.Required && !hasMember)
            {
                return Unresolved(reference, $"descendant reference '{reference}' needs a member part, as in '{reference}.<member>'");
            }

            return new ThingReferenceResolution(ThingReferenceOutcome.Local, Join(ExpandedName(descentChain, entity.Name), segments, index + 1));
        }

        private static ThingReferenceResolution Unresolved(string reference, string message) =>
            new(ThingReferenceOutcome.Error, reference, message);

        private static string Join(string head, string[] segments, int from) =>
            from < segments.Length ? head + "." + string.Join('.', segments, from, segments.Length - from) : head;

        private static ThingInstanceClause? FindInstance(ThingDefinition definition, string name) =>
            definition.Instances.FirstOrDefault(i => i.Name == name);

        private static bool KindMatches(ThingClauseKind actual, ThingClauseKind? expected) =>
            expected is not { } k || actual == k;

        /// <summary>Walks the instance chain outward (the instance itself is innermost) for <paramref name="name"/>.</summary>
        /// <remarks>
        /// The implicit params <c>thing</c>, <c>path</c> and <c>parent</c> are defined on every instance.
        /// </remarks>
        private Resolved? Lookup(Instance instance, string name)
        {
            switch (name)
            {
                // These implicit names are matched before any declared param, so a declared param
                // with one of these names cannot be reached through a placeholder.
                case "thing":
                    return new Resolved(instance.Name, null);
                case "path":
                    return new Resolved(instance.Path, null);
                case "parent":
                    // The root has no parent, so "{{parent}}" gives an empty string there rather
                    // than an error.
                    return instance.Parent is null ? new Resolved(string.Empty, null) : new Resolved(instance.Parent.Name, null);
            }

            for (var scope = instance; scope is not null; scope = scope.Parent)
            {
                if (scope.Params.TryGetValue(name, out var param))
                {
                    // A lookup that succeeds marks the param as used on the Thing that declared
                    // it. This feeds the unused-param warning.
                    _used.Add((scope.Definition.Name, name));
                    return param;
                }
            }

            return null;
        }

        /// <summary>
        /// Expands the clauses and child instances of one instance in source order. Only
        /// <c>{{name}}</c> is substituted; a single <c>{name}</c> naming a param gets a warning.
        /// </summary>
        private void ExpandInstance(Instance instance)
        {
            var definition = instance.Definition;
            // Clauses and child instances are merged by source line so they expand in the order
            // they are written. That order decides the order of the children within each kind, and
            // so, after the stable sort, the deployment order.
            var clauses = definition.Clauses
                .Select(c => (c.Line, Clause: (ThingEntityClause?)c, Child: (ThingInstanceClause?)null))
                .Concat(definition.Instances.Select(i => (i.Line, Clause: (ThingEntityClause?)null, Child: (ThingInstanceClause?)i)))
                .OrderBy(x => x.Line);
            foreach (var (_, clause, child) in clauses)
            {
                if (clause is not null)
                {
                    ExpandClause(instance, clause);
                }
                else if (child is not null)
                {
                    ExpandChildInstance(instance, child);
                }
            }
        }

        /// <summary>
        /// Expands one child instance: its arguments bind to the child's own <c>OF</c> template and
        /// their values resolve in <b>this</b> scope.
        /// </summary>
        private void ExpandChildInstance(Instance parent, ThingInstanceClause clause)
        {
            var childTemplate = TemplateFor(clause.Template, parent.Definition, clause.Line, clause.Column);
            if (childTemplate is null)
            {
                return;
            }

            // The stack holds the templates on the current nesting path from the root, not every
            // template seen so far. A template used twice side by side is therefore allowed; only
            // a template that contains itself, directly or further down, is rejected.
            if (_templateStack.Contains(childTemplate.Name))
            {
                var cycle = string.Join(" → ", _templateStack.Append(childTemplate.Name));
                Error(parent.Definition.Name, parent.ChainText, null, clause.Line, clause.Column,
                    $"cycle in OF references: {cycle}");
                return;
            }

            var child = new Instance(clause.Name, parent, childTemplate, childTemplate.Name);
            // Arguments resolve before the child is added to parent.Instances and before it
            // expands. The child's own params therefore exist before any of its clauses substitute
            // placeholders.
            ResolveInstance(child, clause.Arguments, parent, parent.Definition, clause.Line, clause.Column);
            parent.Instances.Add(child);
            // The push comes after ResolveInstance and the pop comes after ExpandInstance, so the
            // stack matches the nesting of the recursion. A template stays "in progress" only
            // while its own subtree is being expanded.
            _templateStack.Add(childTemplate.Name);
            ExpandInstance(child);
            _templateStack.RemoveAt(_templateStack.Count - 1);
        }

        private void ExpandClause(Instance instance, ThingEntityClause clause)
        {
            var definition = instance.Definition;
            var expandedName = ExpandedName(instance.Chain, clause.Name);
            // This is the offset of the clause name on the first body line: "DEFINE", a space, the
            // keyword, then one more space. It assumes exactly single spaces. For example, with
            // the keyword "ROUTE" the name starts at 7 + 5 + 1 = 13.
            var nameStart = "DEFINE ".Length + clause.Keyword.Length + 1;

            var code = new StringBuilder();
            var lines = new List<(ThingBodyLine Line, int Start, Substitution Substitution)>();
            var references = new List<ThingTextSpan>();
            var failed = false;

            for (var i = 0; i < clause.BodyLines.Count; i++)
            {
                var line = clause.BodyLines[i];
                WarnSingleBraces(instance, clause, line);

                var substitution = Substitute(line.Text, name => Lookup(instance, name));
                if (i == 0)
                {
                    // The first line carries the clause name: rename it to the instance-qualified one.
                    substitution = substitution.Rename(nameStart, clause.Name.Length, expandedName);
                }

                foreach (var (position, length, message) in substitution.Errors)
                {
                    // +1: columns are 1-based.
                    var column = position + 1 + line.ColumnOffset;
                    Error(definition.Name, instance.ChainText, clause.Name, line.Line, column, message, column + length);
                    failed = true;
                }

                failed |= substitution.Failed;

                if (i > 0)
                {
                    code.Append('\n');
                }

                var start = code.Length;
                code.Append(substitution.Text);
                references.AddRange(substitution.Protected.Select(p => new ThingTextSpan(start + p.Start, p.Length)));
                lines.Add((line, start, substitution));
            }

            var text = code.ToString();
            // The rewrite is skipped when substitution failed. Leftover "{{...}}" text would
            // otherwise produce extra, misleading reference issues on top of the errors already
            // reported.
            if (!failed)
            {
                // References to local entities are rewritten into their expanded names; the
                // protected spans (substituted reference values) are left as they are.
                var rewritten = ThingReferenceRewriter.Rewrite(
                    text,
                    (reference, kind, member) => ResolveReference(instance, reference, kind, member),
                    references);
                foreach (var issue in rewritten.Issues)
                {
                    // Rewriter issue lines are 1-based within the joined code. They are clamped to
                    // the last body line so that an issue reported past the end cannot index
                    // outside the list.
                    var (line, start, substitution) = lines[Math.Min(issue.Line - 1, lines.Count - 1)];
                    // MapToSource yields an index within the line’s text; +1 makes it a 1-based column.
                    var column = substitution.MapToSource(issue.Column - 1) + 1 + line.ColumnOffset;
                    Error(definition.Name, instance.ChainText, clause.Name, line.Line, column, issue.Message);
                }

                text = rewritten.Code;
            }

            var expanded = new ExpandedChild(clause.Kind, expandedName, clause.Name, instance.ChainText, definition.Name, text, ContentHash(text));
            instance.Children.Add(expanded);
            _children.Add(new ChildSource(expanded, definition, clause));
        }

        /// <summary>
        /// A single <c>{param}</c> is not substituted and ships the braces as runtime text. When it
        /// names a param of this Thing it is almost always a forgotten second brace, so it gets a
        /// warning; <c>\{name}</c> is not flagged.
        /// </summary>
        private void WarnSingleBraces(Instance instance, ThingEntityClause clause, ThingBodyLine line)
        {
            foreach (Match match in SingleBrace.Matches(line.Text))
            {
                var name = match.Groups[1].Value;
                // Only single-brace names that match a param of this Thing are flagged. Other
                // single-brace text is taken to be intended runtime text. The look-behind skips
                // "\{name}" and "{{"; the look-ahead skips "}}".
                if (!instance.Definition.Params.Any(p => p.Name == name))
                {
                    continue;
                }

                var column = match.Index + 1 + line.ColumnOffset;
                Warning(instance.Definition.Name, instance.ChainText, clause.Name, line.Line, column,
                    $"'{{{name}}}' is runtime text and is not substituted; write '{{{{{name}}}}}' to use param '{name}'",
                    column + match.Length);
            }
        }

        private void Declare(string thing, string param)
        {
            // The list keeps first-declaration order, so warnings come out in a stable order. The
            // Contains check stops a template that is instantiated many times from being recorded
            // more than once.
            if (!_declared.Contains((thing, param)))
            {
                _declared.Add((thing, param));
            }
        }

        private void WarnUnusedParams()
        {
            foreach (var (thing, param) in _declared)
            {
                if (_used.Contains((thing, param)))
                {
                    continue;
                }

                // The warning is placed at the param's declaration, so it appears once per Thing
                // however many instances use it. Duplicates are also suppressed in Warning.
                if (_library.TryGetValue(thing, out var definition)
                    && definition.Params.FirstOrDefault(p => p.Name == param) is { } declaration)
                {
                    Warning(thing, null, null, declaration.Line, declaration.Column,
                        $"param '{param}' of '{thing}' is not used by any clause and no descendant inherits it");
                }
            }
        }

        /// <summary>
        /// Warns when two routes resolve to the same literal endpoint (host, port and slave id).
        /// A warning rather than an error, because it is a legal program.
        /// </summary>
        private void WarnSharedEndpoints()
        {
            var seen = new Dictionary<string, ExpandedChild>(StringComparer.Ordinal);
            foreach (var source in _children.Where(c => c.Child.Kind == ThingClauseKind.Route))
            {
                var host = EndpointHost.Match(source.Child.Code);
                if (!host.Success)
                {
                    // Only a literal host can be checked.
                    continue;
                }

                var port = EndpointPort.Match(source.Child.Code);
                var slave = EndpointSlave.Match(source.Child.Code);
                var key = $"{host.Groups[1].Value}:{(port.Success ? port.Groups[1].Value : "")}:{(slave.Success ? slave.Groups[1].Value : "")}";
                if (seen.TryGetValue(key, out var earlier))
                {
                    // Warned on each later route that dials it, at that route's clause.
                    Warning(source.Definition.Name, source.Child.Chain, source.Clause.Name, source.Clause.Line, source.Clause.Column,
                        $"routes '{earlier.Name}' and '{source.Child.Name}' resolve to the same endpoint ({key.TrimEnd(':')}); pass a distinct address per instance");
                }
                else
                {
                    seen[key] = source.Child;
                }
            }
        }

        /// <summary>
        /// Example: the chain [PLANT, LINE1] with clause ROUTE gives PLANT_LINE1_ROUTE.
        /// </summary>
        private static string ExpandedName(IReadOnlyList<string> chain, string clause) => string.Join('_', chain) + "_" + clause;

        private static string KindName(ThingClauseKind kind) => kind.ToString().ToUpperInvariant();

        private static string Article(string word) => "AEIOUaeiou".Contains(word[0]) ? "an" : "a";

        private void Error(string? thing, string? chain, string? clause, int line, int column, string message, int? endColumn = null) =>
            _diagnostics.Add(new ThingDiagnostic(thing, chain, clause, line, column, message,
                ThingDiagnosticSeverity.Error, endColumn is null ? null : line, endColumn));

        private void Warning(string? thing, string? chain, string? clause, int line, int column, string message, int? endColumn = null)
        {
            // Identical warnings at the same Thing, position and message are emitted once. Errors
            // are never deduplicated.
            if (_warned.Add((thing ?? string.Empty, line, column, message)))
            {
                _diagnostics.Add(new ThingDiagnostic(thing, chain, clause, line, column, message,
                    ThingDiagnosticSeverity.Warning, endColumn is null ? null : line, endColumn));
            }
        }

        /// <summary>Substitutes the <c>{{name}}</c> placeholders in <paramref name="text"/>.</summary>
        private static Substitution Substitute(string text, Func<string, Resolved?> lookup) => Substitution.Apply(text, lookup);

        /// <summary>
        /// The result of substituting <c>{{name}}</c> into one clause body line.
        /// </summary>
        private sealed class Substitution
        {
            private static readonly Regex Placeholder = new(@"\G\{\{([A-Za-z_][A-Za-z0-9_]*)\}\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

            private Substitution(string text, List<(int NewStart, int Length, int OldStart, int OldLength)> segments, List<ThingTextSpan> protectedSpans, List<(int Start, int Length, string Message)> errors, bool failed)
            {
                Text = text;
                Segments = segments;
                Protected = protectedSpans;
                Errors = errors;
                Failed = failed;
            }

            public string Text { get; }

            /// <summary>Each replaced span of the output with the source span it replaced.</summary>
            public List<(int NewStart, int Length, int OldStart, int OldLength)> Segments { get; }

            /// <summary>Spans of <see cref="Text"/> that hold a substituted reference value.</summary>
            public List<ThingTextSpan> Protected { get; }

            public List<(int Start, int Length, string Message)> Errors { get; }
            public bool Failed { get; }

            public static Substitution Apply(string text, Func<string, Resolved?> lookup)
            {
                var segments = new List<(int NewStart, int Length, int OldStart, int OldLength)>();
                var protectedSpans = new List<ThingTextSpan>();
                var errors = new List<(int Start, int Length, string Message)>();
                var failed = false;
                // Fast path: a line with no "{{" is returned unchanged, with no segments and no
                // errors. A lone "\" or a single brace therefore costs nothing here.
                if (text.IndexOf("{{", StringComparison.Ordinal) < 0)
                {
                    return new Substitution(text, segments, protectedSpans, errors, failed);
                }

                var output = new StringBuilder(text.Length);
                var i = 0;
                while (i < text.Length)
                {
                    // An escaped "\{{" emits a literal "{{" and is recorded as a segment that is 3
                    // source characters long and 2 output characters long. This keeps MapToSource
                    // columns correct after the escape.
                    if (text[i] == '\\' && string.CompareOrdinal(text, i + 1, "{{", 0, 2) == 0)
                    {
                        segments.Add((output.Length, 2, i, 3));
                        output.Append("{{");
                        i += 3;
                        continue;
                    }

                    if (string.CompareOrdinal(text, i, "{{", 0, 2) != 0)
                    {
                        output.Append(text[i]);
                        i++;
                        continue;
                    }

                    var match = Placeholder.Match(text, i);
                    if (!match.Success)
                    {
                        // Only the two braces are consumed, so scanning resumes right after them.
                        // One malformed placeholder yields one error rather than cascading over
                        // the rest of the line.
                        errors.Add((i, 2, "malformed placeholder: '{{' must be followed by a name and '}}' (write '\\{{' for a literal '{{')"));
                        output.Append("{{");
                        i += 2;
                        continue;
                    }

                    var name = match.Groups[1].Value;
                    var resolved = lookup(name);
                    if (resolved is null)
                    {
                        errors.Add((i, match.Length, $"unresolved placeholder '{{{{{name}}}}}': no param '{name}' in this instance or an enclosing one"));
                        // The unresolved placeholder is copied through verbatim so that later
                        // output offsets still line up. The clause is marked failed through the
                        // error instead.
                        output.Append(match.Value);
                    }
                    else if (resolved.Failed)
                    {
                        // An argument failed elsewhere and was already reported; do not
                        // double-report it at every placeholder that forwards it.
                        failed = true;
                        output.Append(match.Value);
                    }
                    else
                    {
                        segments.Add((output.Length, resolved.Value.Length, i, match.Length));
                        // Only reference values are recorded as protected spans. The rewriter
                        // leaves those spans alone, so an already-expanded name such as
                        // PLANT_LINE1_marker is not qualified a second time.
                        if (resolved.IsProtected)
                        {
                            protectedSpans.Add(new ThingTextSpan(output.Length, resolved.Value.Length));
                        }

                        output.Append(resolved.Value);
                    }

                    i += match.Length;
                }

                return new Substitution(output.ToString(), segments, protectedSpans, errors, failed);
            }

            /// <summary>Replaces <paramref name="length"/> characters at <paramref name="start"/> with <paramref name="name"/>, shifting the segments and protected spans.</summary>
            public Substitution Rename(int start, int length, string name)
            {
                // Rename assumes the renamed span lies before every substituted segment and
                // protected span, so all of them shift by the same delta. On the first body line
                // the clause name follows "DEFINE <keyword> ", so a placeholder that came earlier
                // on that line would be mis-shifted. Example: renaming "ROUTE" (5 chars) to
                // "PLANT_LINE1_ROUTE" (17 chars) moves every later span 12 characters to the
                // right.
                var delta = name.Length - length;
                var shifted = new List<(int NewStart, int Length, int OldStart, int OldLength)> { (start, name.Length, start, length) };
                shifted.AddRange(Segments.Select(s => (s.NewStart + delta, s.Length, s.OldStart, s.OldLength)));
                var protectedSpans = Protected.Select(p => new ThingTextSpan(p.Start + delta, p.Length)).ToList();
                var text = Text[..start] + name + Text[(start + length)..];
                return new Substitution(text, shifted, protectedSpans, Errors, Failed);
            }

            /// <summary>Maps an index in <see cref="Text"/> back to the source line, or to the placeholder that produced it.</summary>
            public int MapToSource(int index)
            {
                var delta = 0;
                foreach (var (newStart, length, oldStart, oldLength) in Segments)
                {
                    if (index >= newStart + length)
                    {
                        delta += oldLength - length;
                        continue;
                    }

                    return index < newStart ? index + delta : oldStart;
                }

                return index + delta;
            }
        }
    }
}
