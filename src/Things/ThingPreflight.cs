using TalroTix.Agents;
using TalroTix.Commands;
using TalroTix.Rules;

namespace TalroTix.Things;

/// <summary>
/// The deployment gate: one structured verdict over how several Things combine, from the same
/// prepared plans the apply path runs. Expressions are matched against an
/// <see cref="IThingCommandCatalog"/> (by default <see cref="BrokerThingCommandCatalog"/>);
/// child code is validated through <see cref="IThingChildValidator"/>; license limits are read
/// and charged through <see cref="IThingLicenseGate"/>. Children that are being removed are not charged.
///
/// What it checks: expanded names are unique within their namespace; agent delegation tool names
/// fit the providers' limit; every mutating child's command is known, allowed from the calling
/// surface, covered by an agent's create_lot grant and permitted to its caller; deployed code
/// validates; and the tiered license budgets - routes, models, action slots, panels, artifacts
/// and rules - are summed across the unit instead of adding one at a time to pass every
/// single-child check.
/// </summary>
public sealed class ThingPreflight
{
    /// <summary>The longest tool name any MCP provider accepts, and the limit the delegation tool is checked against.</summary>
    public const int MaxToolNameLength = 64;

    private readonly IThingPermissionChecker _permissions;
    private readonly IThingChildValidator _validator;
    private readonly IThingLicenseGate _license;
    private readonly IThingCommandCatalog _commands;

    /// <summary>Without a command catalog, commands are matched against the broker catalog.</summary>
    public ThingPreflight(
        IThingPermissionChecker permissions,
        IThingChildValidator validator,
        IThingLicenseGate license,
        IThingCommandCatalog? commands = null)
    {
        _permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _commands = commands ?? BrokerThingCommandCatalog.Instance;
    }

    /// <summary>Assembled from the broker's own contract implementations.</summary>
    public static ThingPreflight CreateDefault() =>
        new(new BrokerThingPermissionChecker(), new BrokerThingChildValidator(true), new BrokerThingLicenseGate(), null);

    /// <summary>
    /// The unit's verdict: every finding from every plan, in a stable order. Empty when the unit may be applied.
    /// </summary>
    public IReadOnlyList<ThingDiagnostic> Check(ThingPreflightRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Plans);

        List<ThingDiagnostic> diagnostics = [];
        List<Child> children = [];

        // Each plan's own errors come first, in plan order, so the verdict reads the same for the
        // same input.
        foreach (ThingPlan plan in request.Plans)
        {
            diagnostics.AddRange(plan.Errors);
            foreach (ThingPlanStep step in plan.Steps)
            {
                // Unchanged steps are kept here because the collision check must still see them as
                // names already taken in their namespace.
                children.Add(new Child(plan, step));
            }
        }

        // Only mutating children are checked for commands and charged against the licence; an
        // unchanged child runs no broker command.
        List<Child> mutating = children.FindAll(child => child.Step.Action != ThingPlanAction.Unchanged);
        // Adopt counts as a deploy, so adopted children also have their names, delegation tools
        // and code checked.
        List<Child> deploys = children.FindAll(child => child.IsDeploy);

        // The checks append in a fixed order, which keeps the diagnostic list stable between runs.
        CheckCollisions(children, diagnostics);
        CheckAgentNames(deploys, diagnostics);
        CheckCommands(request, mutating, diagnostics);
        CheckCode(deploys, diagnostics);
        CheckLicense(mutating, diagnostics);

        return diagnostics;
    }

    // Expanded names are the identity each child store keys on: two uniquely named source clauses
    // must not land as one resource. A child that another Thing in the unit removes would be
    // deleted after the deployment, so that is refused too.
    private static void CheckCollisions(List<Child> children, List<ThingDiagnostic> diagnostics)
    {
        Dictionary<string, Child> deployments = new(StringComparer.OrdinalIgnoreCase);

        foreach (Child child in children)
        {
            // Removals are skipped here so that a child a Thing deletes never clashes with one
            // being deployed. Those pairs are handled in the second pass.
            if (child.IsRemove)
            {
                continue;
            }

            string key = ThingNamespaces.Key(child.Step.Kind, child.Step.Name);
            // The first child to claim a key keeps it, and every later one is reported against it.
            if (!deployments.TryAdd(key, child))
            {
                Child earlier = deployments[key];
                diagnostics.Add(Error(child,
                    $"{child.What} (instance {child.Step.Chain}, clause {child.Step.Clause}) collides with {earlier.What} from Thing '{earlier.Plan.Root}'"
                    + $" (instance {earlier.Step.Chain}, clause {earlier.Step.Clause}); expanded names must be unique in their namespace, ignoring case."));
            }
        }

        foreach (Child child in children)
        {
            if (!child.IsRemove)
            {
                continue;
            }

            // A removal in the same root Thing as the deployment is allowed. Only a different
            // Thing's removal would delete the new child after it lands.
            if (deployments.TryGetValue(ThingNamespaces.Key(child.Step.Kind, child.Step.Name), out Child deployed)
                && !string.Equals(deployed.Plan.Root, child.Plan.Root, StringComparison.OrdinalIgnoreCase))
            {
                diagnostics.Add(Error(deployed,
                    $"{deployed.What} is deployed by this Thing while Thing '{child.Plan.Root}' removes {child.What} in the "
                    + "same unit; removals apply after deployments, so the new child would be deleted. Deploy the two Things separately."));
            }
        }
    }

    private static void CheckAgentNames(List<Child> deploys, List<ThingDiagnostic> diagnostics)
    {
        foreach (Child child in deploys)
        {
            if (child.Step.Kind != ThingClauseKind.Agent)
            {
                continue;
            }

            // The tool name is derived from the child's expanded name, so long Thing, instance or
            // clause names can push it past the limit.
            string tool = AgentNames.DelegationTool(child.Step.Name);
            if (tool.Length > MaxToolNameLength)
            {
                diagnostics.Add(Error(child,
                    $"{child.What}: its delegation tool name '{tool}' is {tool.Length} characters; providers accept at most {MaxToolNameLength}. " +
                    "Shorten the Thing, instance or clause name."));
            }
        }
    }

    private void CheckCommands(ThingPreflightRequest request, List<Child> mutating, List<ThingDiagnostic> diagnostics)
    {
        // A surface that is not one of the three is the host's bug, not a user's: every advertised
        // operation happens under one of the three, so refuse once instead of certifying the unit.
        bool surfaceKnown = request.Surface == CommandSurfaces.Cli
            || request.Surface == CommandSurfaces.Mcp
            || request.Surface == CommandSurfaces.Agent;
        if (!surfaceKnown)
        {
            // With no plans there is no root to blame, so the diagnostic carries a null root.
            diagnostics.Add(new ThingDiagnostic(request.Plans.Count > 0 ? request.Plans[0].Root : null, null, null, 0, 0,
                $"Calling surface '{request.Surface}' is not one surface; a Thing operation must come from Cli, Mcp or Agent.",
                ThingDiagnosticSeverity.Error));
        }
        // A non-agent caller is never confined; an agent without a list could delegate nothing.
        IReadOnlySet<string>? createTargets = request.CreateLotTargets
            ?? (request.Surface == CommandSurfaces.Agent ? new HashSet<string>() : null);

        // A unit of one permission costs one lookup, not one per child: cache the verdict.
        Dictionary<OperationType, bool> allowed = [];

        foreach (Child child in mutating)
        {
            ThingClauseKind kind = child.Step.Kind;
            bool remove = child.IsRemove;

            string token = remove ? ThingChildCommands.RemoveToken(kind) : ThingChildCommands.AddToken(kind);
            string verb = remove ? "removed" : "deployed";
            ThingCommandInfo? command = _commands.Find(token);

            if (command is null)
            {
                // A catalog may not carry a command for every kind.
                diagnostics.Add(Error(child, $"{child.What} cannot be {verb}: {token} is not a broker command."));
                continue;
            }

            // Surface gates are the host's restrictions; an agent's gates are its owner's grant,
            // and an absent one is full authority.
            if (surfaceKnown && (command.Surfaces & request.Surface) == 0)
            {
                string why = string.IsNullOrWhiteSpace(command.ExclusionReason) ? "" : $" ({command.ExclusionReason})";
                diagnostics.Add(Error(child, $"{child.What} cannot be {verb} from this surface: {token} is not available to it{why}."));
            }

            // An agent's create_lot grant covers authoring only.
            if (createTargets is not null && remove)
            {
                diagnostics.Add(Error(child, child.What + ": an agent's create_lot grant authorizes authoring only, not removal."));
            }
            else if (createTargets is not null && !Covers(createTargets, ThingChildCommands.CreateLotTarget(kind)))
            {
                diagnostics.Add(Error(child,
                    child.What + ": this agent's create_lot grant does not cover '" + ThingChildCommands.CreateLotTarget(kind) + "'."));
            }

            // A denied verdict is cached as well, so every child needing that permission is
            // reported without another lookup.
            if (!allowed.TryGetValue(command.Permission, out bool verdict))
            {
                verdict = _permissions.IsAllowed(command.Permission, request.User, request.ClientId);
                allowed[command.Permission] = verdict;
            }

            if (!verdict)
            {
                diagnostics.Add(Error(child,
                    $"Permission denied: user '{request.User}' may not {(remove ? "remove" : "add")} {child.What}; {command.Permission} is required, as for {token}."));
            }
        }
    }

    // Targets compare as text, ignoring case.
    private static bool Covers(IReadOnlySet<string> targets, string target)
    {
        // A linear scan with case-insensitive matching, so the result does not depend on the set's
        // own comparer.
        foreach (string granted in targets)
        {
            if (string.Equals(granted, target, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private void CheckCode(List<Child> deploys, List<ThingDiagnostic> diagnostics)
    {
        // An empty deploy list never reaches the validator, and the fallback below can rely on
        // deploys[0] existing.
        if (deploys.Count == 0)
        {
            return;
        }

        List<ThingChildSource> sources = new(deploys.Count);
        Dictionary<string, Child> byOrigin = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, Child> byName = new(StringComparer.OrdinalIgnoreCase);

        foreach (Child child in deploys)
        {
            // A child without code is validated as empty code.
            sources.Add(new ThingChildSource(child.Step.Kind, child.Step.Name, child.Step.Code ?? ""));
            // Kind plus name is the most exact match. TryAdd keeps the first child when names
            // repeat; that clash has already been reported.
            byOrigin.TryAdd(child.Step.Kind + ":" + child.Step.Name, child);
            byName.TryAdd(child.Step.Name, child);
        }

        foreach (ThingChildFinding finding in _validator.Validate(sources))
        {
            // A finding is attributed by kind and name first, then by name alone. If neither
            // matches, it goes to the first deploy so it is never dropped.
            if (finding.Kind is { } kind && finding.Name is not null
                && byOrigin.TryGetValue(kind + ":" + finding.Name, out Child origin))
            {
                diagnostics.Add(Diagnostic(origin, Located(origin, finding), finding.Severity));
                continue;
            }

            if (finding.Name is not null && byName.TryGetValue(finding.Name, out Child named))
            {
                diagnostics.Add(Diagnostic(named, Located(named, finding), finding.Severity));
            }
            else
            {
                diagnostics.Add(Diagnostic(deploys[0], finding.Message, finding.Severity));
            }
        }
    }

    private static string Located(Child child, ThingChildFinding finding) =>
        $"{child.What}: {finding.Message} (line {finding.Line}, column {finding.Column} of its expanded code)";

    // The tiered budgets, checked with the broker's own admission functions and counters. Add and
    // update deltas are summed across the unit so no budget is passed one child at a time;
    // removals are uncharged, and the limits are checked before they apply.
    private void CheckLicense(List<Child> mutating, List<ThingDiagnostic> diagnostics)
    {
        // A unit that changes nothing is not charged, so no licence snapshot is read.
        if (mutating.Count == 0)
        {
            return;
        }

        ThingLicenseSnapshot limits;
        try
        {
            limits = _license.Snapshot();
        }
        catch (Exception exception)
        {
            // A single error stands for the whole licence check, because no budget can be judged
            // without the snapshot.
            diagnostics.Add(Error(mutating[0], "License limits are unavailable, so the unit cannot be checked: " + exception.Message));
            return;
        }

        // Charged budgets sum the unit's deltas; the child blamed is the first to draw on them.
        Dictionary<string, int> adds = new(StringComparer.Ordinal);
        Dictionary<string, Child> blame = new(StringComparer.Ordinal);
        void Govern(string budget, int delta, Child child)
        {
            // Zero and negative deltas are not charged. An update that shrinks a route's events
            // frees nothing for other children, because removals and shrinkage are not credited
            // before the limits apply.
            if (delta <= 0)
            {
                return;
            }

            adds[budget] = adds.GetValueOrDefault(budget) + delta;
            // Only the first child that draws on a budget is blamed, however many more follow.
            blame.TryAdd(budget, child);
        }

        void GovernWhole(string budget, int current, int limit, Func<int, string> message)
        {
            int delta = adds.GetValueOrDefault(budget);
            // The sum is widened to long so that current plus delta cannot overflow int. Example:
            // current 8 and delta 3 against limit 10 gives 11 > 10, so the check is refused.
            if (delta > 0 && (long)current + delta > limit)
            {
                diagnostics.Add(Error(blame.GetValueOrDefault(budget, mutating[0]), message(delta)
                    + " The limit is checked before this unit's removals apply."));
            }
        }

        int rules = limits.Rules;
        Child? ruleRefusal = null;
        foreach (Child child in mutating)
        {
            if (child.IsRemove)
            {
                continue;
            }

            ThingPlanStep step = child.Step;
            // Only an Add takes a new slot in a counted budget; an Update or Adopt costs 0 here.
            int delta = step.Action == ThingPlanAction.Add ? 1 : 0;

            switch (step.Kind)
            {
                case ThingClauseKind.Route:
                    {
                        if (!TryRouteCosts(child, diagnostics, out ThingChildCost cost, out ThingChildCost live))
                        {
                            // A failed cost stops the whole licence check. Its error has already
                            // been added, and partial sums would be misleading.
                            return;
                        }
                        Govern(Budget.Routes, delta, child);
                        // Only the growth in events is charged. Example: live 3 and proposed 5
                        // draws 2 slots; proposed 2 draws nothing.
                        Govern(Budget.ActionSlots, cost.RouteEvents - live.RouteEvents, child);
                        if (cost.NeedsAdvancedTier && !limits.AdvancedRoutesEnabled)
                        {
                            diagnostics.Add(Error(child, child.What + " needs a Growth or Enterprise license: its connector type is an advanced type."));
                        }
                        break;
                    }
                case ThingClauseKind.Agent:
                    if (!limits.AdvancedRoutesEnabled)
                    {
                        // Agents share the edition gate of the advanced connector types.
                        diagnostics.Add(Error(child, child.What + ": Agents require a Growth or Enterprise license. Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel</a>"));
                    }
                    break;
                case ThingClauseKind.Model:
                    Govern(Budget.Models, delta, child);
                    Govern(Budget.Artifacts, delta, child);
                    break;
                case ThingClauseKind.Action:
                    // An action occupies one action slot.
                    Govern(Budget.ActionSlots, delta, child);
                    Govern(Budget.Artifacts, delta, child);
                    break;
                case ThingClauseKind.Rule:
                    if (!limits.RbacEnabled)
                    {
                        diagnostics.Add(Error(child, child.What + ": RBAC / Topic Access Control rules require a Growth or Enterprise license."));
                    }
                    // Like the gates: a unit crossing the limit inside itself is charged whole,
                    // so the first rule over the line is the one that is refused.
                    if (ruleRefusal is null && rules >= limits.RuleLimit)
                    {
                        ruleRefusal = child;
                    }
                    // The count advances only for adds, so an update at 9 of 10 is not refused.
                    rules += delta;
                    break;
                case ThingClauseKind.Panel:
                    Govern(Budget.Panels, delta, child);
                    Govern(Budget.Artifacts, delta, child);
                    break;
            }
        }

        // Whole-unit budgets are judged only after every child has been summed, so splitting
        // additions across children cannot slip past a limit.
        GovernWhole(Budget.Routes, limits.Routes, limits.RouteLimit,
            n => $"Tier limit exceeded: this unit adds {n} connector(s), and {limits.Routes} of {limits.RouteLimit} are in use.");
        GovernWhole(Budget.Models, limits.Models, limits.ModelLimit,
            n => $"Tier limit exceeded: this unit adds {n} model(s), and {limits.Models} of {limits.ModelLimit} are in use.");
        GovernWhole(Budget.ActionSlots, limits.ActionSlots, limits.ActionLimit,
            n => $"Action limit exceeded: this unit needs {n} more action slot(s) (actions and connector events), " +
                 $"and {limits.ActionSlots} of {limits.ActionLimit} are in use.");
        GovernWhole(Budget.Panels, limits.Panels, limits.PanelLimit,
            n => $"Tier limit exceeded: this unit adds {n} panel(s), and {limits.Panels} of {limits.PanelLimit} are in use.");
        GovernWhole(Budget.Artifacts, limits.Artifacts, limits.ArtifactLimit,
            n => $"Artifact budget exceeded: this unit adds {n} artifact(s) (models, actions and panels), " +
                 $"and {limits.Artifacts} of {limits.ArtifactLimit} are in use.");

        // At most one rule is refused, the first one over the line.
        if (ruleRefusal is { } refused)
        {
            diagnostics.Add(Error(refused,
                $"Tier limit exceeded: {refused.What} cannot be deployed: {limits.Rules} of {limits.RuleLimit} rules are in use " +
                "(plus the rules this unit adds before it), and the broker refuses any rule deploy at the limit, including an update. " +
                "The limit is checked before this unit's removals apply."));
        }
    }

    // The child's proposed and live costs together, or false with the failure folded into the
    // diagnostics when they cannot be computed.
    private bool TryRouteCosts(Child child, List<ThingDiagnostic> diagnostics, out ThingChildCost cost, out ThingChildCost live)
    {
        ThingPlanStep step = child.Step;
        try
        {
            cost = _license.Cost(step.Kind, step.Name, step.Code);
            // A new route has no live cost. For any other action, a null code asks for the cost of
            // what is currently deployed.
            live = step.Action == ThingPlanAction.Add ? default : _license.Cost(step.Kind, step.Name, null);
            return true;
        }
        catch (Exception exception)
        {
            // The out values must be assigned even on failure, and the caller ignores them when
            // false is returned.
            cost = live = default;
            diagnostics.Add(Error(child, "License limits are unavailable, so the unit cannot be checked: " + exception.Message));
            return false;
        }
    }

    private static ThingDiagnostic Error(Child child, string message) =>
        Diagnostic(child, message, ThingDiagnosticSeverity.Error);

    private static ThingDiagnostic Diagnostic(Child child, string message, ThingDiagnosticSeverity severity) =>
        // Plan and step are enough for the renderer to reach the clause's own file and span.
        new(child.Plan.Root, child.Step.Chain, child.Step.Clause, 0, 0, message, severity);

    private static class Budget
    {
        public const string Routes = "routes";
        public const string Models = "models";
        /// <summary>
        /// Budget keys are internal names compared ordinally, and they never appear in messages.
        /// </summary>
        public const string ActionSlots = "actionSlots";
        public const string Panels = "panels";
        public const string Artifacts = "artifacts";
    }

    private readonly record struct Child(ThingPlan Plan, ThingPlanStep Step)
    {
        public bool IsRemove => Step.Action == ThingPlanAction.Remove;

        /// <summary>
        /// Unchanged and Remove are excluded, and those are the only actions treated as not
        /// deploying code.
        /// </summary>
        public bool IsDeploy => Step.Action is ThingPlanAction.Add or ThingPlanAction.Update or ThingPlanAction.Adopt;

        /// <summary>How a diagnostic names its child, e.g. route 'r1'.</summary>
        public string What => ThingNamespaces.Keyword(Step.Kind) + " '" + Step.Name + "'";
    }
}
