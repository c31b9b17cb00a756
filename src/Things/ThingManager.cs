/*
 * Serializes every change to Thing definitions and their broker children behind one semaphore, and
 * keeps a committed store state, an ownership index and the live children in step. A local add or
 * remove loads the state lazily through TryLoad, then parses the payload and checks project
 * ownership. It overlays the definitions onto a candidate library, expands and reconciles each
 * affected root into plans, and runs preflight. ApplyAndSave then applies the children and saves,
 * and only after both succeed does it install the new state and update the index. Initialize
 * compares committed manifests with live children and repairs drift. The replication entry points
 * change only the stored state and the index; they never apply or remove children.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using TalroTix.Commands;
using Serilog;

namespace TalroTix.Things;

/// <summary>
/// The one writer of Things: DEFINE THING ... END DEFINE THING children under
/// one generated parent Thing.
///
/// A Thing — template or root — is one DEFINE THING block. Its children are
/// broker objects managed as a group: one definition, atomic create and
/// remove, reconciliation on change, and drift repair at startup.
///
/// - a rejected definition changes nothing anywhere, and commits nothing
/// - commit, apply and rollback are serialized; a child added before a later
///   failure is removed by the rollback
/// - the store is reloaded and children reconciled against it at startup
/// - every add has a dry-run
/// </summary>
public sealed class ThingManager
{
    /// <summary>
    /// The identity the broker's own startup work runs as.
    /// </summary>
    public const string StartupUser = "root";

    /// <summary>
    /// Persistent store; TryLoad checks its IsUnavailable flag on every call, so a damaged store
    /// blocks operations until a later load succeeds.
    /// </summary>
    private readonly ThingStore _store;
    private readonly ThingPreflight _preflight;
    private readonly ThingApplier _applier;
    /// <summary>
    /// Child-to-root ownership map. It is rebuilt from the manifests on each load and updated per
    /// plan after each successful save, so it follows the manifests in _state.
    /// </summary>
    private readonly ThingOwnershipIndex _index;
    /// <summary>
    /// Finds live broker children; the reconciler and WithDrift use it to compare expected hashes
    /// with what actually exists.
    /// </summary>
    private readonly IThingChildLookup _lookup;

    /// <summary>
    /// Count of one gives mutual exclusion. SemaphoreSlim is not reentrant, so code already holding
    /// the gate must not call Locked or any public locked member, or it will block forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Guarded by _gate.
    private ThingStoreState? _state;
    /// <summary>
    /// Volatile because TryGetChildOwner reads it without the gate. Only TryLoad sets it, once a
    /// load succeeds, and nothing resets it.
    /// </summary>
    private volatile bool _loaded;
    /// <summary>
    /// Set when a load finds the store unavailable. The next successful load clears it and raises
    /// the initial snapshot, so subscribers resynchronize after recovery.
    /// </summary>
    private bool _wasUnavailable;

    /// <summary>Assembles a manager over explicit parts (tests and tooling).</summary>
    public ThingManager(ThingStore store, ThingPreflight preflight, ThingApplier applier, ThingOwnershipIndex index, IThingChildLookup? lookup = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _preflight = preflight ?? throw new ArgumentNullException(nameof(preflight));
        _applier = applier ?? throw new ArgumentNullException(nameof(applier));
        _index = index ?? throw new ArgumentNullException(nameof(index));
        // With no lookup supplied, the default lookup is built over the same ownership index the
        // manager maintains.
        _lookup = lookup ?? new BrokerThingChildLookup(index);
    }

    /// <summary>
    /// Lazy&lt;T&gt; in its default thread-safe mode runs CreateDefault once, so all callers of
    /// Shared get the same instance and index.
    /// </summary>
    private static readonly Lazy<ThingManager> LazyShared = new(CreateDefault);

    /// <summary>
    /// The process-wide manager, so every surface agrees on which Thing owns
    /// a child.
    /// </summary>
    public static ThingManager Shared => LazyShared.Value;

    /// Builds the default manager over the shared ownership index.
    public static ThingManager CreateDefault() =>
        new(new ThingStore(), ThingPreflight.CreateDefault(), ThingApplier.CreateDefault(), ThingOwnershipIndex.Shared);

    /// <summary>
    /// The Thing configuration changed: committed, applied and saved (raised
    /// outside the mutation lock, carrying the canonical source and tree) or
    /// removed (no tree). The snapshot raised when the configuration is
    /// loaded is marked as initial.
    /// </summary>
    public event EventHandler<ThingsChangedEventArgs>? Changed;

    /// Runs a DEFINE THING payload through the mutation lifecycle.
    public ThingOperationResult AddThings(
        string payload,
        string user,
        string? clientId,
        CommandSurfaces surface,
        bool dryRun,
        string? project = null,
        IReadOnlySet<string>? createLotTargets = null)
    {
        // A null payload becomes empty. Blank turns a whitespace project into null, so "no
        // project" has one form for the ownership comparison in AddCore.
        _gate.Wait();
        try { return AddCore(payload ?? string.Empty, user, clientId, surface, dryRun, Blank(project), createLotTargets); }
        finally { _gate.Release(); }
    }

    /// Removes one Thing (or a stored source that never produced children).
    public ThingOperationResult RemoveThing(string name, string user, string? clientId, CommandSurfaces surface, IReadOnlySet<string>? createLotTargets = null)
    {
        _gate.Wait();
        // The name is trimmed, and null becomes empty, which RemoveCore rejects before any lookup.
        try { return RemoveCore(name?.Trim() ?? string.Empty, user, clientId, surface, createLotTargets); }
        finally { _gate.Release(); }
    }

    /// <summary>Snapshot of every Thing, alphabetically.</summary>
    public ThingListResult ListThings() => Locked(
        state =>
        {
            var entries = new List<ThingListEntry>();
            foreach (var definition in state.Library.Definitions.Values)
            {
                // Parsed definitions report "template" for templates and StartupUser for
                // everything else.
                var origin = definition.IsTemplate ? "template" : StartupUser;
                state.Manifests.TryGetValue(definition.Name, out var manifest);
                entries.Add(new ThingListEntry(
                    definition.Name,
                    origin,
                    definition.Of,
                    Sorted(state.Library.Uses(definition.Name)),
                    Sorted(state.Library.UsedBy(definition.Name)),
                    manifest?.Entries.Count ?? 0,
                    state.Library.ProjectOf(definition.Name)));
            }

            // Stored sources that no longer parse are listed too. They count as StartupUser only
            // when a committed manifest shows they still own children.
            foreach (var (name, source) in state.Unparsed)
            {
                state.Manifests.TryGetValue(name, out var manifest);
                entries.Add(new ThingListEntry(name, manifest is not null ? StartupUser : "template", null,
                    Array.Empty<string>(), Array.Empty<string>(), manifest?.Entries.Count ?? 0, source.Project));
            }

            // The two loops add entries in different orders, so one case-insensitive sort gives
            // the alphabetical snapshot.
            entries.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
            return new ThingListResult(true, null, entries);
        },
        error => new ThingListResult(false, error, Array.Empty<ThingListEntry>()));

    /// <summary>The committed Things, for tooling and tests.</summary>
    public ThingLibrary? CurrentLibrary => Locked<ThingLibrary?>(state => state.Library, _ => null);

    /// <summary>
    /// The canonical source of one Thing, parsed or not.
    /// </summary>
    public string? GetSource(string name) => Locked<string?>(
        state =>
        {
            if (state.Library.TryGet(name, out var definition))
            {
                return definition.Source;
            }

            return state.Unparsed.TryGetValue(name, out var stored) ? stored.Source : null;
        },
        _ => null);

    /// <summary>The one-level result tree of one Thing.</summary>
    public ThingTreeInfo? GetTree(string name) => Locked(state => Tree(state, name), _ => null);

    /// <summary>The committed manifest of one Thing.</summary>
    public ThingManifest? GetManifest(string root) => Locked(state => state.Manifests.TryGetValue(root, out var manifest) ? manifest : null, _ => null);

    /// <summary>Which committed Thing owns a child, if any.</summary>
    public bool TryGetChildOwner(ThingClauseKind kind, string name, out ThingChildRef owner)
    {
        // Before the first successful load the index is empty. Running a no-op read through Locked
        // triggers TryLoad, which rebuilds the index from the stored manifests.
        if (!_loaded)
        {
            // An in-process owner consult must see committed children: load
            // the manifest ownership first if nothing has yet.
            Locked(_ => true, _ => false);
        }

        // Reads the index without the gate. The index can change only through the locked paths
        // that rebuild, replace or remove entries.
        return _index.TryGetOwner(kind, name, out owner);
    }

    /// <summary>
    /// Restores configured Things, repairing each committed Thing to match
    /// its manifest when the children have drifted.
    /// </summary>
    public ThingStartupReport Initialize(bool repair = true)
    {
        _gate.Wait();
        try { return InitializeCore(repair); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Ensures the stored state is loaded.
    /// </summary>
    public bool Load()
    {
        _gate.Wait();
        try
        {
            // TryLoad reloads only when nothing is loaded yet or the store was unavailable;
            // otherwise it returns the cached state.
            if (!TryLoad(out var state, out _))
            {
                return false;
            }

            // Raises the full initial snapshot on every successful Load, even when the state was
            // already loaded.
            RaiseInitial(state);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    // -------------------------------------------------------------------

    /// <summary>The reason Thing operations are unavailable, if the store is damaged.</summary>
    public string? UnavailableReason => Locked(_ => (string?)null, error => error);

    private ThingOperationResult AddCore(string payload, string user, string? clientId, CommandSurfaces surface, bool dryRun, string? project, IReadOnlySet<string>? createLotTargets)
    {
        // An unavailable store is refused before parsing, so nothing is planned against stale
        // state.
        if (!TryLoad(out var state, out var unavailable))
        {
            return Refused(unavailable!, dryRun);
        }

        var parsed = ThingParser.Parse(payload);
        var names = parsed.Definitions.Select(d => d.Name).ToList();
        var diagnostics = new List<ThingDiagnostic>(parsed.Diagnostics);

        // A payload that parses cleanly but defines nothing is an error, so an empty add can never
        // commit.
        if (!parsed.HasErrors && parsed.Definitions.Count == 0)
        {
            diagnostics.Add(UnitError(null, "No DEFINE THING blocks found."));
        }

        // A Thing that belongs to another project is changed only through
        // that project.
        foreach (var definition in parsed.Definitions)
        {
            // The owning project comes from the committed library, or else from a stored unparsed
            // source. For example, with a stored project "alpha", a payload sent with project
            // "ALPHA" passes the case-insensitive check, but one sent with no project is rejected.
            var owner = state.Library.ProjectOf(definition.Name) ?? (state.Unparsed.TryGetValue(definition.Name, out var stored) ? Blank(stored.Project) : null);
            if (owner is not null && !string.Equals(owner, project, StringComparison.OrdinalIgnoreCase))
            {
                diagnostics.Add(new ThingDiagnostic(definition.Name, null, null, definition.Line, definition.Column,
                    $"Thing '{definition.Name}' belongs to project '{owner}'; change it through that project.", ThingDiagnosticSeverity.Error));
            }
        }

        // The first rejection happens before any candidate or plan exists, so its result lists no
        // affected roots and no plans.
        if (diagnostics.Any(d => d.IsError))
        {
            return Rejected(names, Array.Empty<string>(), Array.Empty<ThingPlan>(), diagnostics, dryRun);
        }

        // The overlay produces a separate candidate library. The stored library is not modified,
        // so any later rejection leaves the committed state as it was.
        var candidate = state.Library.Overlay(parsed.Definitions, project);
        // The roots whose expansion can change: redefined roots plus roots that use a redefined
        // template. More may be added below.
        var affected = candidate.AffectedRoots(parsed.Definitions, state.Library).ToList();

        var plans = new List<ThingPlan>();
        foreach (var root in affected)
        {
            var expansion = ThingExpander.Expand(root, candidate.Definitions);
            // Only non-error expansion diagnostics are carried forward here. Errors are left to
            // the reconciler, which receives the whole expansion.
            diagnostics.AddRange(expansion.Diagnostics.Where(d => !d.IsError));

            state.Manifests.TryGetValue(root, out var previous);
            // A new root has no previous manifest, so previous is null and the reconciler plans
            // against no committed children.
            plans.Add(ThingReconciler.Reconcile(root, previous, expansion, _lookup, candidate.ProjectOf(root)));
        }

        // A committed root Thing redefined as a template no longer stands on
        // its own: its children are removed in the same atomic mutation.
        foreach (var definition in parsed.Definitions)
        {
            // A name that had a committed manifest and is now a template gets a removal plan. It
            // joins the affected list so the result and the change event report it.
            if (definition.IsTemplate && state.Manifests.TryGetValue(definition.Name, out var manifest))
            {
                affected.Add(definition.Name);
                plans.Add(ThingReconciler.RemoveRoot(manifest));
            }
        }

        // Preflight checks every plan, removals included, for this user, client, surface and lot
        // targets. Any error it returns stops the add.
        diagnostics.AddRange(_preflight.Check(new ThingPreflightRequest(plans, user, clientId, surface)
        {
            CreateLotTargets = createLotTargets,
        }));

        if (diagnostics.Any(d => d.IsError))
        {
            return Rejected(names, affected, plans, diagnostics, dryRun);
        }

        // A dry run returns the full plan and diagnostics before Commit, so it changes neither the
        // store, the index nor the children.
        if (dryRun)
        {
            return Planned(names, affected, plans, diagnostics, dryRun: true, verb: "Dry run");
        }

        // Commit only builds the next state; ApplyAndSave installs it, and only when the apply and
        // the save both succeed.
        var next = Commit(state, candidate, plans, names);
        var committed = ApplyAndSave(plans, next, user, names, affected, diagnostics);
        // ApplyAndSave returns null on success; otherwise this is the failure result, and no event
        // has been raised.
        if (committed is not null)
        {
            return committed;
        }

        // Touched names feed Raise, which keeps only names present in the new library and emits
        // each one once.
        var touched = new List<string>(names);
        touched.AddRange(affected);
        foreach (var root in names.Concat(affected).ToList())
        {
            // Uses edges on either side of the commit: a definition removed or
            // re-based by the redefinition must still refresh its old family.
            touched.AddRange(state.Library.Uses(root));
            touched.AddRange(candidate.Uses(root));
        }
        // Handlers run synchronously here, before AddThings releases the gate.
        Raise(next, touched, Array.Empty<string>());

        return Planned(names, affected, plans, diagnostics, dryRun: false, verb: "Applied");
    }

    private ThingOperationResult RemoveCore(string name, string user, string? clientId, CommandSurfaces surface, IReadOnlySet<string>? createLotTargets)
    {
        if (!TryLoad(out var state, out var unavailable))
        {
            return Refused(unavailable!, false);
        }

        // Checked before any lookup, so an empty name is rejected without touching the state.
        if (name.Length == 0)
        {
            return Rejected(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<ThingPlan>(),
                new[] { UnitError(null, "A Thing name is required.") }, dryRun: false);
        }

        state.Library.TryGet(name, out var definition);
        state.Manifests.TryGetValue(name, out var manifest);
        var source = state.Unparsed.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
        // Canonical casing comes first from the parsed definition, then from the manifest root,
        // then from the stored unparsed key. This lets a manifest-only or unparsed-only name still
        // be removed.
        var canonical = definition?.Name ?? manifest?.Root ?? source;

        if (canonical is null)
        {
            return Rejected(new[] { name }, Array.Empty<string>(), Array.Empty<ThingPlan>(),
                new[] { UnitError(name, $"Thing '{name}' not found.") }, dryRun: false);
        }

        // A template still used by other Things is refused. The message lists those users in
        // sorted order so the caller knows what to change first.
        if (definition is { IsTemplate: true })
        {
            var users = Sorted(state.Library.UsedBy(canonical));
            if (users.Count > 0)
            {
                return Rejected(new[] { canonical }, Array.Empty<string>(), Array.Empty<ThingPlan>(),
                    new[] { UnitError(canonical, $"Template '{canonical}' is used by {string.Join(", ", users)}; remove or change those Things first.") }, dryRun: false);
            }
        }

        // Without a manifest there are no children: no plan is made, preflight is skipped, and
        // only the stored source is dropped.
        var plans = manifest is not null ? new List<ThingPlan> { ThingReconciler.RemoveRoot(manifest) } : new List<ThingPlan>();
        var names = manifest is not null ? new List<string> { canonical } : new List<string>();
        var diagnostics = new List<ThingDiagnostic>();

        if (plans.Count > 0)
        {
            diagnostics.AddRange(_preflight.Check(new ThingPreflightRequest(plans, user, clientId, surface)
            {
                CreateLotTargets = createLotTargets,
            }));

            if (diagnostics.Any(d => d.IsError))
            {
                return Rejected(new[] { canonical }, names, plans, diagnostics, dryRun: false);
            }
        }

        // A case-insensitive copy, so the committed manifests stay unchanged if the save fails.
        var manifests = new Dictionary<string, ThingManifest>(state.Manifests, StringComparer.OrdinalIgnoreCase);
        manifests.Remove(canonical);

        var next = state.Library.Without(new[] { canonical });
        var nextState = new ThingStoreState(next, manifests)
        {
            Unparsed = Except(state.Unparsed, new[] { canonical }),
        };
        // Stored diagnostics that name this Thing are dropped along with it. Diagnostics without a
        // Thing are kept.
        nextState.Diagnostics = new(state.Diagnostics.Where(d => !string.Equals(d.Thing, canonical, StringComparison.OrdinalIgnoreCase)));

        // Here the affected list is the manifest name, or empty when there were no children.
        var committed = ApplyAndSave(plans, nextState, user, new[] { canonical }, names, diagnostics);
        if (committed is not null)
        {
            return committed;
        }

        // The removed name is reported as Removed. The templates it used are re-sent as upserts,
        // because their UsedBy lists changed.
        Raise(nextState, state.Library.Uses(canonical), new[] { canonical });

        return Planned(new[] { canonical }, names, plans, diagnostics, dryRun: false, verb: "Removed");
    }

    /// <summary>Loads, reconciles, repairs children in place, and saves.</summary>
    private ThingStartupReport InitializeCore(bool repairDrift)
    {
        // A degraded store is logged and reported, but startup continues; the failure does not
        // propagate.
        if (!TryLoad(out var state, out var unavailable))
        {
            Log.Error("DEFINE THING is degraded: {Reason}", unavailable);
            return new ThingStartupReport(false, unavailable, Array.Empty<string>(), Array.Empty<string>());
        }

        var repaired = new List<string>();
        var notRepaired = new List<string>();
        var skipped = new List<string>();
        var manifests = new Dictionary<string, ThingManifest>(state.Manifests, StringComparer.OrdinalIgnoreCase);
        var adopted = false;

        // Iterates in case-insensitive name order, so repairs, logs and report entries come out in
        // a stable order.
        foreach (var (root, stored) in state.Manifests.OrderBy(m => m.Key, StringComparer.OrdinalIgnoreCase))
        {
            // A manifest whose name is missing from the library, or is no longer a root, cannot be
            // re-expanded, so its children are left alone.
            if (!state.Library.TryGet(root, out var definition) || !definition.IsRoot)
            {
                // Without a parsable root source the committed children are
                // left untouched.
                skipped.Add($"Thing '{root}' has a committed manifest but no parsable root source; its children were left as they are.");
                continue;
            }

            var expansion = ThingExpander.Expand(root, state.Library.Definitions);
            // Reconciles against the stored manifest, as an add would, to compute the expected
            // steps and the expected manifest.
            var plan = ThingReconciler.Reconcile(root, stored, expansion, _lookup, state.Library.ProjectOf(root));
            if (plan.HasErrors)
            {
                // Only the first plan error is reported, and the root is skipped without any
                // apply.
                skipped.Add($"Thing '{root}' could not be verified: {plan.Errors[0].Message}");
                continue;
            }

            var corrected = WithDrift(plan, out var drift);
            // SameEntries detects when the committed source now expands to different entries than
            // the stored manifest, for example after a template changed without this root being
            // redefined.
            var expectedChanged = !SameEntries(stored, plan.Manifest);
            if (drift.Count == 0 && !expectedChanged)
            {
                continue;
            }

            // With repair off, a mismatched root is reported as not repaired, and neither its
            // children nor its manifest are touched.
            if (!repairDrift)
            {
                Log.Warning("Thing {Root} does not match its committed source ({Children}); left for the cluster to reconcile", root, drift.Count > 0 ? string.Join(", ", drift) : "manifest");
                notRepaired.Add(root);
                continue;
            }

            // Applies only this root's corrected plan, as StartupUser. One root failing does not
            // stop the others.
            var result = _applier.Apply(new[] { corrected }, StartupUser);
            if (!result.Success)
            {
                skipped.Add($"Thing '{root}' could not be repaired: {result.Error}");
                continue;
            }

            Log.Warning("Thing {Root} did not match its committed source; reconciled {Children}", root, string.Join(", ", drift));
            repaired.Add(root);

            // The recomputed manifest is adopted only after its children were applied
            // successfully.
            if (expectedChanged)
            {
                manifests[root] = plan.Manifest;
                adopted = true;
            }
        }

        if (adopted)
        {
            var adopting = state with { Manifests = manifests };
            // All adopted manifests are saved in one write. If the save fails, the children stay
            // repaired but _state keeps the old manifests, and the failure is reported as skipped.
            if (_store.Save(adopting, out var adoptError))
            {
                _state = state = adopting;
                _index.Rebuild(adopting.Manifests);
            }
            else
            {
                skipped.Add("Could not save things.enc after the startup repair: " + adoptError);
            }
        }

        foreach (var entry in skipped)
        {
            Log.Error("DEFINE THING startup: {Error}", entry);
        }

        // Subscribers get the initial snapshot of the adopted state when the save succeeded, or of
        // the loaded state otherwise.
        RaiseInitial(state);
        return new ThingStartupReport(true, null, repaired, skipped) { NotRepaired = notRepaired };
    }

    /// <summary>
    /// Unchanged steps whose live child is missing or no longer matches its
    /// expected hash become updates; the drifted children are collected.
    /// </summary>
    private ThingPlan WithDrift(ThingPlan plan, out List<string> drift)
    {
        drift = new List<string>();
        var steps = new List<ThingPlanStep>(plan.Steps.Count);

        foreach (var step in plan.Steps)
        {
            var adjusted = step;
            if (step.Action == ThingPlanAction.Unchanged)
            {
                ThingExistingChild? exists = null;
                // A lookup failure counts as a missing child, so the step becomes an update and
                // not an error.
                try { exists = _lookup.Find(step.Kind, step.Name); }
                catch (ThingBrokerStateException) { }

                // A missing child, a null live hash, or a hash different from the step's (compared
                // case-sensitively) all force an Update. For example, an expected "h1" against a
                // live "h2" becomes Update.
                if (exists?.Hash is null || !string.Equals(exists.Hash, step.Hash, StringComparison.Ordinal))
                {
                    adjusted = step with { Action = ThingPlanAction.Update };
                }
            }

            // Every step that is neither Unchanged nor InPlace is listed as drift, including Add
            // or Remove steps that came straight from the reconciler.
            if (adjusted.Action != ThingPlanAction.Unchanged && !adjusted.InPlace)
            {
                drift.Add($"{ThingNames.Type(adjusted.Kind)} {adjusted.Name} ({ThingNames.Action(adjusted.Action)})");
            }

            steps.Add(adjusted);
        }

        // Returns a copy with the adjusted steps; the original plan is unchanged.
        return plan with { Steps = steps };
    }

    /// <summary>
    /// Order-sensitive comparison. The count is checked first because Zip stops at the shorter
    /// sequence and would otherwise miss extra entries.
    /// </summary>
    private static bool SameEntries(ThingManifest a, ThingManifest b) =>
        a.Entries.Count == b.Entries.Count && a.Entries.Zip(b.Entries).All(p => p.First == p.Second);

    /// One Changed event carrying the whole loaded configuration, tagged
    /// as the initial snapshot.
    private void RaiseInitial(ThingStoreState state)
    {
        // The handler is copied once, so an unsubscribe during this method cannot null it out
        // midway.
        var handler = Changed;
        if (handler is null)
        {
            return;
        }

        var changes = new List<ThingChange>();
        // Parsed definitions come first in name order, each with its expanded tree. Unparsed
        // sources follow with no tree.
        foreach (var definition in state.Library.Definitions.Values.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            changes.Add(new ThingChange(definition.Name, ThingChangeKind.Upserted, definition.Source, Tree(state, definition.Name)));
        }

        foreach (var (name, source) in state.Unparsed)
        {
            changes.Add(new ThingChange(name, ThingChangeKind.Upserted, source.Source, Tree: null));
        }

        try
        {
            handler(this, new ThingsChangedEventArgs(changes) { Initial = true });
        }
        catch (Exception ex)
        {
            // A failing handler is logged and not rethrown, so startup and load still report their
            // own result.
            Log.Warning(ex, "A Thing change handler failed at startup");
        }
    }

    /// Applies, then persists; on a save failure the applied children are
    /// rolled back and the manifests stay as committed.
    private ThingOperationResult? ApplyAndSave(
        IReadOnlyList<ThingPlan> plans,
        ThingStoreState next,
        string user,
        IReadOnlyList<string> names,
        IReadOnlyList<string> affected,
        IReadOnlyList<ThingDiagnostic> diagnostics)
    {
        // The applier performs every plan in one call. If it fails, the failure result is built
        // from its own rollback report and no save is attempted.
        var applied = _applier.Apply(plans, user);
        if (!applied.Success)
        {
            var step = applied.FailedStep;
            // Starts from the normal plan result, adds the earlier error diagnostics, and appends
            // one error for the failed root and step. Its Line and Column are 0 because the
            // failure is not a source position.
            var failure = Planned(names, affected, plans, diagnostics, dryRun: false, verb: null) with
            {
                Success = false,
                Message = applied.Error ?? "The Thing could not be applied.",
                Errors = diagnostics.Where(d => d.IsError).Select(ThingDiagnosticInfo.From)
                    .Concat(new[] { ThingDiagnosticInfo.From(new ThingDiagnostic(applied.FailedRoot, step?.Chain, step?.Clause, 0, 0, applied.Error ?? "The Thing could not be applied.", ThingDiagnosticSeverity.Error)) })
                    .ToList(),
                FailedStep = step is null ? null : new ThingFailedStepInfo(applied.FailedRoot ?? string.Empty, ThingNames.Action(step.Action), ThingNames.Type(step.Kind), step.Name, step.Chain, step.Clause),
                Rollback = Info(applied.Rollback),
                ActionErrors = applied.ActionErrors,
            };

            return failure;
        }

        // The children are already applied at this point. A failed save rolls back exactly what
        // the applier reports as applied, and _state and the index are left unchanged.
        if (!_store.Save(next, out var saveError))
        {
            var rollback = _applier.Rollback(applied.Applied, user);
            var message = $"Could not save things.enc: {saveError} The children were rolled back.";
            return Planned(names, affected, plans, diagnostics, dryRun: false, verb: null) with
            {
                Success = false,
                Message = message,
                Errors = new[] { ThingDiagnosticInfo.From(UnitError(names.Count == 1 ? names[0] : null, message)) },
                Rollback = Info(rollback),
            };
        }

        // The new state and the index change only after the save succeeded. Root plans with a null
        // manifest drop their ownership entries.
        _state = next;
        foreach (var plan in plans)
        {
            if (plan.Manifest is null)
            {
                _index.Remove(plan.Root);
            }
            else
            {
                _index.Replace(plan.Root, plan.Manifest);
            }
        }

        // Null signals success; the caller then raises the change event and builds its own result.
        return null;
    }

    /// <summary>
    /// The next committed state: the candidate library, the manifests the
    /// plans produce, and the stored unparsed sources and diagnostics without
    /// those of the replaced names.
    /// </summary>
    private static ThingStoreState Commit(ThingStoreState stored, ThingLibrary candidate, IReadOnlyList<ThingPlan> plans, IReadOnlyList<string> names)
    {
        // Starts from a copy of the stored manifests. A plan with a null manifest deletes its
        // root, and any other plan replaces it.
        var manifests = new Dictionary<string, ThingManifest>(stored.Manifests, StringComparer.OrdinalIgnoreCase);
        foreach (var plan in plans)
        {
            if (plan.Manifest is null)
            {
                manifests.Remove(plan.Root);
            }
            else
            {
                manifests[plan.Root] = plan.Manifest;
            }
        }

        // Each redefined name loses its stored unparsed source and its diagnostics, because the
        // new parsed definition supersedes them. Diagnostics without a Thing are kept.
        var replaced = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        var state = new ThingStoreState(candidate, manifests)
        {
            Unparsed = Except(stored.Unparsed, replaced),
        };
        state.Diagnostics = new(stored.Diagnostics.Where(d => d.Thing is null || !replaced.Contains(d.Thing)));
        return state;
    }

    /// <summary>
    /// Loads the store when nothing is loaded yet or the store was
    /// unavailable; a recovery from unavailability raises the initial snapshot.
    /// </summary>
    private bool TryLoad([NotNullWhen(true)] out ThingStoreState? state, [NotNullWhen(false)] out string? unavailable)
    {
        // Reloads when nothing is cached or the store was unavailable. A healthy cached state is
        // reused without reading the store again.
        if (_state is null || _store.IsUnavailable)
        {
            var loaded = _store.Load();
            if (!_store.IsUnavailable)
            {
                _state = loaded;
                _index.Rebuild(loaded.Manifests);
                _loaded = true;
                // After a run of failed loads, the first good load clears the flag and raises a
                // full initial snapshot.
                if (_wasUnavailable)
                {
                    _wasUnavailable = false;
                    RaiseInitial(loaded);
                }
            }
            else
            {
                _wasUnavailable = true;
            }
        }

        // Checked again after the load attempt, so one call can both retry the load and report the
        // unavailability.
        if (_store.IsUnavailable || _state is null)
        {
            state = null;
            unavailable = $"Thing operations are unavailable: {_store.UnavailableReason ?? "the Thing store could not be read"}. " +
                "Restore things.enc or its backup; deployed children keep running from their own stores.";
            return false;
        }

        state = _state;
        unavailable = null;
        return true;
    }

    private T Locked<T>(Func<ThingStoreState, T> read, Func<string, T> refused)
    {
        _gate.Wait();
        try
        {
            // Runs read on the loaded state while the gate is held, or maps the unavailability
            // message through refused. This makes every read observe a whole committed state.
            return TryLoad(out var state, out var unavailable) ? read(state) : refused(unavailable);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Snapshot and post-commit notification; per-projection work stays in the consumer.</summary>
    private void Raise(ThingStoreState state, IEnumerable<string> touched, IReadOnlyList<string> removed)
    {
        var handler = Changed;
        if (handler is null)
        {
            return;
        }

        var changes = new List<ThingChange>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Removed names are emitted first. The case-insensitive seen set means a name cannot
        // appear both as removed and as upserted.
        foreach (var name in removed)
        {
            if (seen.Add(name))
            {
                changes.Add(new ThingChange(name, ThingChangeKind.Removed));
            }
        }

        foreach (var name in touched)
        {
            // Touched names absent from the new library (removed or unknown) are skipped.
            // Duplicates are collapsed under the definition's canonical name.
            if (state.Library.TryGet(name, out var definition) && seen.Add(definition.Name))
            {
                changes.Add(new ThingChange(definition.Name, ThingChangeKind.Upserted, definition.Source, Tree(state, definition.Name)));
            }
        }

        // A handler exception is logged and not rethrown, so a commit that already succeeded is
        // still reported as a success.
        try
        {
            handler(this, new ThingsChangedEventArgs(changes));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "A Thing change handler failed after the commit");
        }
    }

    private static ThingTreeInfo? Tree(ThingStoreState state, string name)
    {
        if (!state.Library.TryGet(name, out var definition))
        {
            return null;
        }

        ThingInstanceInfo? instance = null;
        // Only roots get an expanded instance, and only when their expansion has no errors.
        // Templates report parameters and relations only.
        if (definition.IsRoot)
        {
            var expansion = ThingExpander.Expand(definition.Name, state.Library.Definitions);
            if (!expansion.HasErrors && expansion.Tree is not null)
            {
                instance = ThingInstanceInfo.From(expansion.Tree);
            }
        }

        return new ThingTreeInfo(
            definition.Name,
            definition.IsTemplate ? "template" : StartupUser,
            definition.Of,
            Sorted(state.Library.Uses(definition.Name)),
            Sorted(state.Library.UsedBy(definition.Name)),
            definition.Params.Select(p => new ThingParamInfo(p.Name, p.IsRequired, p.Value, p.ReferenceKind is { } kind ? ThingNames.Type(kind) : null)).ToList(),
            state.Library.ProjectOf(definition.Name),
            instance);
    }

    /// <summary>
    /// Success is derived from the diagnostics alone. The full diagnostics list appears only on dry
    /// runs, while warnings and errors are always split out.
    /// </summary>
    private static ThingOperationResult Planned(IReadOnlyList<string> names, IReadOnlyList<string> affected, IReadOnlyList<ThingPlan> plans, IReadOnlyList<ThingDiagnostic> diagnostics, bool dryRun, string? verb) =>
        new()
        {
            Success = !diagnostics.Any(d => d.IsError),
            DryRun = dryRun,
            Message = verb is null ? string.Empty : Summary(verb, names, plans),
            Things = names,
            AffectedRoots = affected,
            Plan = plans.Select(p => new ThingRootPlanInfo(p.Root, p.Steps.Select(s => ThingPlanChildInfo.From(s, dryRun)).ToList())).ToList(),
            Warnings = diagnostics.Where(d => !d.IsError).Select(ThingDiagnosticInfo.From).ToList(),
            Errors = diagnostics.Where(d => d.IsError).Select(ThingDiagnosticInfo.From).ToList(),
            Diagnostics = dryRun ? diagnostics.Select(ThingDiagnosticInfo.From).ToList() : null,
        };

    private static ThingOperationResult Rejected(IReadOnlyList<string> names, IReadOnlyList<string> affected, IReadOnlyList<ThingPlan> plans, IReadOnlyList<ThingDiagnostic> diagnostics, bool dryRun)
    {
        var errors = diagnostics.Where(d => d.IsError).ToList();
        // Shows the first error and counts the rest. For example, three errors give "<first> (and
        // 2 more error(s))".
        var message = errors.Count == 0 ? "The Thing was rejected." : errors[0].Message;
        var text = errors.Count > 1 ? $"{message} (and {errors.Count - 1} more error(s))" : message;

        return Planned(names, affected, plans, diagnostics, dryRun, verb: null) with
        {
            Success = false,
            Message = text,
        };
    }

    /// <summary>
    /// Used when the store cannot load, so there are no names, plans or warnings, just the reason
    /// as one error.
    /// </summary>
    private static ThingOperationResult Refused(string reason, bool dryRun) =>
        new()
        {
            Success = false,
            DryRun = dryRun,
            Message = reason,
            Errors = new[] { ThingDiagnosticInfo.From(UnitError(null, reason)) },
            Diagnostics = dryRun ? new[] { ThingDiagnosticInfo.From(UnitError(null, reason)) } : null,
        };

    private static string Summary(string verb, IReadOnlyList<string> names, IReadOnlyList<ThingPlan> plans)
    {
        // Counts steps by action across all plans. Actions are listed in the fixed order Add,
        // Update, Adopt, Remove, Unchanged; any action outside that list is not counted in the
        // summary.
        var counts = plans.SelectMany(p => p.Steps).GroupBy(s => s.Action).ToDictionary(g => g.Key, g => g.Count());
        var parts = new List<string>();
        foreach (var action in new[] { ThingPlanAction.Add, ThingPlanAction.Update, ThingPlanAction.Adopt, ThingPlanAction.Remove, ThingPlanAction.Unchanged })
        {
            if (counts.TryGetValue(action, out var count))
            {
                parts.Add($"{count} {ThingNames.Action(action)}");
            }
        }

        // One name gives "Thing 'x'", and several give "Things 'x', 'y'". With no counted steps,
        // the summary reads "no children".
        var subject = names.Count == 1 ? $"Thing '{names[0]}'" : $"Things {string.Join(", ", names.Select(n => $"'{n}'"))}";
        return $"{verb} {subject}: {(parts.Count == 0 ? "no children" : string.Join(", ", parts))}.";
    }

    private static ThingRollbackInfo Info(ThingRollbackResult rollback) => new(rollback.Removed, rollback.Restored, rollback.Errors);

    private static ThingDiagnostic UnitError(string? thing, string message) => new(thing, null, null, 0, 0, message, ThingDiagnosticSeverity.Error);

    /// <summary>
    /// Builds a new case-insensitive dictionary without the given names, leaving the stored
    /// dictionary untouched.
    /// </summary>
    private static Dictionary<string, ThingStoredSource> Except(IReadOnlyDictionary<string, ThingStoredSource> unparsed, IEnumerable<string> names)
    {
        var drop = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        var result = new Dictionary<string, ThingStoredSource>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, source) in unparsed)
        {
            if (!drop.Contains(name))
            {
                result[name] = source;
            }
        }

        return result;
    }

    private static List<string> Sorted(IEnumerable<string> names) =>
        names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Trims real values and maps null, empty or whitespace to null.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // ---------------------------------------------------------------------
    // Replication.

    /// <summary>
    /// Canonical source of every parsed Thing (replicated snapshot capture),
    /// or null while the store cannot load.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>>? ReplicatedSources() => Locked<IReadOnlyList<KeyValuePair<string, string>>?>(
        state =>
        {
            // Captured under the gate from one committed state. Names and sources come straight
            // from the library definitions, in its enumeration order.
            var sources = new List<KeyValuePair<string, string>>();
            foreach (var definition in state.Library.Definitions.Values)
            {
                // Only parsed library definitions are captured; unparsed
                // sources are not carried.
                sources.Add(new KeyValuePair<string, string>(definition.Name, definition.Source));
            }

            return sources;
        },
        _ => null);

    /// <summary>Whether a Thing source, parsed or not, is stored under this name.</summary>
    public bool HasDefinition(string name) => Locked(
        state => state.Library.TryGet(name, out _) || state.Unparsed.ContainsKey(name),
        _ => false);

    /// <summary>
    /// Applies one committed DEFINE THING source block to the local store:
    /// overlays the library, recomputes the manifests of the roots it
    /// affects, and saves.
    /// </summary>
    public ThingReplicationResult ApplyReplicated(string source)
    {
        _gate.Wait();
        try
        {
            if (!TryLoad(out var state, out var unavailable))
            {
                return ThingReplicationResult.Fail(unavailable!);
            }

            var parsed = ThingParser.Parse(source ?? string.Empty);
            // Exactly one clean definition is required. A parse error reports the first error
            // message, and otherwise the message gives the count that was found.
            if (parsed.HasErrors || parsed.Definitions.Count != 1)
            {
                var message = parsed.Diagnostics.FirstOrDefault(d => d.IsError)?.Message ?? $"expected one DEFINE THING, found {parsed.Definitions.Count}";
                return ThingReplicationResult.Fail("the replicated Thing could not be parsed: " + message);
            }

            var definition = parsed.Definitions[0];
            // The existing project of the name is kept; a new name gets null.
            var candidate = state.Library.Overlay(new[] { definition }, state.Library.ProjectOf(definition.Name));
            var manifests = new Dictionary<string, ThingManifest>(state.Manifests, StringComparer.OrdinalIgnoreCase);

            var affected = candidate.AffectedRoots(new[] { definition }, state.Library);
            foreach (var root in affected)
            {
                var expansion = ThingExpander.Expand(root, candidate.Definitions);
                // A root whose expansion now has errors keeps its previous manifest entry (if
                // any), because no children are applied here to match a new one.
                if (!expansion.HasErrors)
                {
                    manifests[root] = ThingManifest.FromExpansion(expansion);
                }
            }

            // A committed root Thing redefined as a template has no children
            // of its own — drop its manifest.
            if (definition.IsTemplate)
            {
                // A template has no manifest, so one that replaces a root drops that root's
                // ownership entry.
                manifests.Remove(definition.Name);
            }

            // Commit runs with no plans only to drop the replaced unparsed source and its
            // diagnostics. Its manifests are then replaced by the ones recomputed above.
            var next = Commit(state, candidate, Array.Empty<ThingPlan>(), new[] { definition.Name }) with { Manifests = manifests };
            if (!_store.Save(next, out var saveError))
            {
                return ThingReplicationResult.Fail("Could not save things.enc: " + saveError);
            }

            _state = next;
            // Rebuilt in full because any number of affected roots may have new manifests.
            _index.Rebuild(next.Manifests);

            // The event covers the affected roots, the name itself, and the templates it used
            // before and after, so old and new families both refresh.
            var touched = new List<string>(affected) { definition.Name };
            touched.AddRange(state.Library.Uses(definition.Name));
            touched.AddRange(candidate.Uses(definition.Name));
            Raise(next, touched, Array.Empty<string>());
            return ThingReplicationResult.Ok($"Thing '{definition.Name}' replicated.");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removes one Thing's committed state from the local store (definition,
    /// unparsed source, manifest, diagnostics) without touching its children.
    /// </summary>
    public ThingReplicationResult RemoveReplicated(string name)
    {
        _gate.Wait();
        try
        {
            if (!TryLoad(out var state, out var unavailable))
            {
                return ThingReplicationResult.Fail(unavailable!);
            }

            var trimmed = name?.Trim() ?? string.Empty;
            state.Library.TryGet(trimmed, out var definition);
            state.Manifests.TryGetValue(trimmed, out var manifest);
            var source = state.Unparsed.Keys.FirstOrDefault(k => string.Equals(k, trimmed, StringComparison.OrdinalIgnoreCase));
            var canonical = definition?.Name ?? manifest?.Root ?? source;

            if (canonical is null)
            {
                // An absent name succeeds, so repeating the same replicated removal is harmless.
                return ThingReplicationResult.Ok("already absent");
            }

            var manifests = new Dictionary<string, ThingManifest>(state.Manifests, StringComparer.OrdinalIgnoreCase);
            manifests.Remove(canonical);
            var next = new ThingStoreState(state.Library.Without(new[] { canonical }), manifests)
            {
                Unparsed = Except(state.Unparsed, new[] { canonical }),
            };
            next.Diagnostics = new(state.Diagnostics.Where(d => !string.Equals(d.Thing, canonical, StringComparison.OrdinalIgnoreCase)));

            // On a failed save, _state, the index and the event all stay untouched.
            if (!_store.Save(next, out var saveError))
            {
                return ThingReplicationResult.Fail("Could not save things.enc: " + saveError);
            }

            _state = next;
            _index.Remove(canonical);
            // Reported like a local removal: the name as Removed and its former templates as
            // upserts. No children are removed.
            Raise(next, state.Library.Uses(canonical), new[] { canonical });
            return ThingReplicationResult.Ok($"Thing '{canonical}' removed.");
        }
        finally
        {
            _gate.Release();
        }
    }
}
