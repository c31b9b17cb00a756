namespace TalroTix.Things;

/// <summary>
/// The Thing reconcile plan: recompute a root's <em>tree</em>, and exactly the children
/// whose <em>content</em> hash moved re-deploy — add, update, remove.
///
/// Pure: the previous <see cref="ThingManifest"/>, the next <see cref="ThingExpansion"/>, and the
/// broker's current children are all inputs, so every run of the same input produces the same
/// plan; nothing here edits an import or touches the broker.
/// </summary>
public static class ThingReconciler
{
    /// <summary>
    /// Plan a root's re-deploy. <paramref name="previous"/> is the manifest read back from stamps;
    /// <paramref name="existing"/> indexes what a fresh import of the broker contains, so a child
    /// the base project already owns is adopted by stamping, not recreated.
    /// </summary>
    public static ThingPlan Reconcile(string root, ThingManifest? previous, ThingExpansion next,
        IThingChildLookup existing, string? project = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentNullException.ThrowIfNull(next);
        ArgumentNullException.ThrowIfNull(existing);

        if (next.HasErrors)
        {
            IEnumerable<ThingDiagnostic> errors = next.Diagnostics.Where(static d => d.IsError);
            return new ThingPlan(root, [], [.. errors], null);
        }

        // Keyed by kind and name, so a previous child is matched only when both agree; any such
        // match is kept, and whatever is left unmatched after the loop is removed.
        Dictionary<string, ThingManifestEntry> toDeploy = new(StringComparer.OrdinalIgnoreCase);
        // Keyed by namespace and name, so this catches a new child that takes an old child's name
        // under a different kind in the same namespace.
        Dictionary<string, ThingManifestEntry> managedNames = new(StringComparer.OrdinalIgnoreCase);
        foreach (ThingManifestEntry entry in previous?.Entries ?? [])
        {
            toDeploy[ExactKey(entry.Type, entry.Name)] = entry;
            managedNames[ThingNamespaces.Key(entry.Type, entry.Name)] = entry;
        }

        List<ThingDiagnostic> diagnostics = [];
        List<ThingPlanStep> deployed = [];
        HashSet<string> kept = new(StringComparer.OrdinalIgnoreCase);

        foreach (ExpandedChild child in next.Children)
        {
            string exactKey = ExactKey(child.Kind, child.Name);

            if (toDeploy.TryGetValue(exactKey, out ThingManifestEntry? previousEntry))
            {
                // Same kind and name as last time: unchanged or updated by a stamp-replacing re-add.
                kept.Add(exactKey);
                ThingPlanAction action = string.Equals(previousEntry.Hash, child.Hash, StringComparison.Ordinal)
                    ? ThingPlanAction.Unchanged
                    : ThingPlanAction.Update;
                deployed.Add(Step(action, child));
                continue;
            }

            // Reached only when the exact kind and name is not in the previous manifest, so any
            // hit here is a kind change under a shared name.
            if (managedNames.TryGetValue(ThingNamespaces.Key(child.Kind, child.Name), out ThingManifestEntry? inPreviousPlan))
            {
                // The same local name cannot mean both the old and the new child in one namespace,
                // so the change is rejected rather than half-removing or stamping a child twice.
                diagnostics.Add(Error(root, child,
                    $"{ThingNamespaces.Keyword(child.Kind)} '{child.Name}' replaces this Thing's " +
                    $"{ThingNamespaces.Keyword(inPreviousPlan.Type)} of the same name; " +
                    $"rename it, or remove the {ThingNamespaces.Keyword(inPreviousPlan.Type)} in a " +
                    "separate deploy first."));
                continue;
            }

            ThingExistingChild? found;
            try
            {
                // A broker-state failure while looking up one child becomes a diagnostic for that
                // child, so the remaining children are still checked and every problem is reported
                // in one run.
                found = existing.Find(child.Kind, child.Name);
            }
            catch (ThingBrokerStateException ex)
            {
                diagnostics.Add(Error(root, child, ex.Message));
                continue;
            }

            ThingPlanAction adopt = Adopt(root, project, child, found, out ThingDiagnostic? error);
            if (error is not null) { diagnostics.Add(error); continue; }

            // Adopt with equal hashes redeploys in place, while adopt with differing hashes falls
            // through to a normal step that replaces the content.
            if (adopt == ThingPlanAction.Adopt && string.Equals(found?.Hash, child.Hash, StringComparison.Ordinal))
            {
                // The base project already owns the child, byte-identical to this deploy: only the
                // stamp changes, the content stays in place.
                deployed.Add(Step(adopt, child) with { InPlace = true });
                continue;
            }

            deployed.Add(Step(adopt, child));
        }

        // Any diagnostic discards the whole plan, so a deploy never half-applies; an error plan
        // has no steps and no manifest.
        if (diagnostics.Count > 0)
        {
            return new ThingPlan(root, [], diagnostics, null);
        }

        // Prior-plan children the new plan no longer declares are removed.
        IEnumerable<ThingPlanStep> removed = (previous?.Entries ?? [])
            .Where(entry => !kept.Contains(ExactKey(entry.Type, entry.Name)))
            .Select(RemoveStep);

        // Deploys run first, in kind order, and removals run after them in reverse order, so
        // dependents are removed before what they depend on.
        return new ThingPlan(
            root,
            [.. InDeployOrder(deployed), .. InRemovalOrder(removed)],
            [],
            ThingManifest.FromExpansion(next));
    }

    /// <summary>
    /// The plan that removes a whole root: every manifest child, dependents first, and no new
    /// manifest.
    /// </summary>
    public static ThingPlan RemoveRoot(ThingManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        IEnumerable<ThingPlanStep> removed = manifest.Entries.Select(RemoveStep);
        return new ThingPlan(manifest.Root, [.. InRemovalOrder(removed)], [], null);
    }

    /// <summary>Decide how a child that already exists on the broker is taken over, by its owner
    /// and namespace.</summary>
    private static ThingPlanAction Adopt(string root, string? project, ExpandedChild child,
        ThingExistingChild? found, out ThingDiagnostic? error)
    {
        error = null;
        if (found is null)
        {
            return ThingPlanAction.Add;
        }

        string who = ThingNamespaces.Keyword(child.Kind) + " '" + child.Name + "'";

        // A same-name child of another kind in the same namespace is a collision.
        if (ThingNamespaces.Of(found.Kind) == ThingNamespaces.Of(child.Kind) && found.Kind != child.Kind)
        {
            error = Error(root, child,
                $"{who} cannot be deployed: {ThingNamespaces.Keyword(found.Kind)} '{found.Name}' " +
                "already exists and shares its namespace.");
            // The action returned alongside an error is never used, because the caller checks the
            // error first.
            return ThingPlanAction.Add;
        }

        switch (found.Owner.Kind)
        {
            case ThingChildOwnerKind.Project when string.Equals(found.Owner.Name, project, StringComparison.OrdinalIgnoreCase):
                return ThingPlanAction.Adopt;

            case ThingChildOwnerKind.Project:
                error = Error(root, child,
                    $"{who} already exists and is owned by project '{found.Owner.Name}'.");
                return ThingPlanAction.Add;

            // The broker already shows this root as owner while the previous manifest does not
            // list the child, so the hash decides whether it is unchanged or updated.
            case ThingChildOwnerKind.Thing when string.Equals(found.Owner.Name, root, StringComparison.OrdinalIgnoreCase):
                // This root already owns the child: unchanged when its content hash matches.
                if (found.Hash is not null && string.Equals(found.Hash, child.Hash, StringComparison.Ordinal))
                {
                    return ThingPlanAction.Unchanged;
                }

                return ThingPlanAction.Update;

            case ThingChildOwnerKind.Thing:
                error = Error(root, child,
                    $"{who} already exists and is owned by Thing '{found.Owner.Name}'.");
                return ThingPlanAction.Add;

            // Any other owner kind is adopted without a name check.
            default:
                return ThingPlanAction.Adopt;
        }
    }

    /// <summary>
    /// Example: kind Topic with name "a" gives "Topic:a". Lookups on this key ignore case, so
    /// "topic:A" matches it too.
    /// </summary>
    private static string ExactKey(ThingClauseKind kind, string name) => $"{kind}:{name}";

    private static ThingPlanStep Step(ThingPlanAction action, ExpandedChild child) =>
        new(action, child.Kind, child.Name, child.Clause, child.Chain, child.Code, child.Hash);

    private static ThingPlanStep RemoveStep(ThingManifestEntry entry) =>
        new(ThingPlanAction.Remove, entry.Type, entry.Name, entry.Clause, entry.Chain, null, entry.Hash);

    /// <summary>
    /// Line and column are zero because the error concerns the whole child, not a position in its
    /// source.
    /// </summary>
    private static ThingDiagnostic Error(string root, ExpandedChild child, string message) =>
        new(root, child.Chain, child.Clause, 0, 0, message, ThingDiagnosticSeverity.Error);

    /// <summary>The kind's position in the deploy order; kinds not listed rank last.</summary>
    private static int Rank(ThingClauseKind kind)
    {
        for (int index = 0; index < ThingExpansion.DeployOrder.Count; index++)
        {
            if (ThingExpansion.DeployOrder[index] == kind)
            {
                return index;
            }
        }

        // A kind missing from the deploy order ranks after every listed kind, so it deploys last
        // and is removed first.
        return ThingExpansion.DeployOrder.Count;
    }

    /// <summary>
    /// The original index is the tie-break, which keeps expansion order within a kind even with a
    /// sort that is not stable.
    /// </summary>
    private static IEnumerable<ThingPlanStep> InDeployOrder(IEnumerable<ThingPlanStep> steps) =>
        steps.Select(static (step, index) => (Step: step, Index: index))
            .OrderBy(static x => Rank(x.Step.Kind)).ThenBy(static x => x.Index)
            .Select(static x => x.Step);

    /// <summary>
    /// The index is reversed as well, so removal exactly mirrors deploy order, and within a kind
    /// the later entries are removed first.
    /// </summary>
    private static IEnumerable<ThingPlanStep> InRemovalOrder(IEnumerable<ThingPlanStep> steps) =>
        steps.Select(static (step, index) => (Step: step, Index: index))
            .OrderByDescending(static x => Rank(x.Step.Kind)).ThenByDescending(static x => x.Index)
            .Select(static x => x.Step);
}
