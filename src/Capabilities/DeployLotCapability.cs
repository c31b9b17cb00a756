using TalroTix.Commands;
using System.Text.Json;

namespace TalroTix.Capabilities;

/// <summary>
/// Not for use in the broker and Lot runtime, only use in co.pilot contexts
/// </summary>
public sealed class DeployLotCapability
{
    /// <summary>
    /// Runs every add, remove and restore, so each one passes the same permission checks as the
    /// calling user.
    /// </summary>
    private readonly IBrokerCommandExecutor _executor;
    private readonly IActionErrorSource _errors;
    private readonly ILotEntitySnapshotSource _snapshots;
    private readonly CommandSurfaces _surface;

    public DeployLotCapability(IBrokerCommandExecutor executor, IActionErrorSource errors,
        ILotEntitySnapshotSource snapshots, CommandSurfaces surface = CommandSurfaces.Mcp)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _errors = errors ?? throw new ArgumentNullException(nameof(errors));
        _snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
        _surface = surface;
    }

    /// <summary>
    /// Applies the entities in source order and stops at the first failure, which rolls back every
    /// entity already written.
    /// </summary>
    public DeployLotResult Execute(string source, string user)
    {
        // An empty list means nothing was recognised, so the method returns without having called
        // the broker.
        var entities = LotEntitySplitter.Split(source);
        if (entities.Count == 0)
            return new DeployLotResult
            {
                Success = false,
                RolledBack = false,
                Error = "No DEFINE ACTION, MODEL, ROUTE, AGENT, RULE, or THING blocks found.",
            };

        // Gate every entity before anything is written: a filtered surface is refused as a whole,
        // never part way through the deploy it would then have to roll back.
        foreach (var entity in entities)
        {
            // A token missing from the registry is refused here as well, so a typo'd or unknown
            // block type fails before any write.
            if (!BrokerCommandRegistry.ByToken.TryGetValue(entity.AddToken, out var descriptor)
                || !descriptor.Surfaces.HasFlag(_surface))
                return new DeployLotResult
                {
                    Success = false,
                    RolledBack = false,
                    FailedEntity = entity.Name,
                    Error = $"{entity.Kind} '{entity.Name}' cannot be deployed from this surface: " +
                        $"{entity.AddToken} is not available to it.",
                };
        }

        // Successfully applied entities, with the state each one held before it was touched,
        // so a failure anywhere in the list can restore everything — including overwritten entities.
        var added = new List<AppliedEntity>();

        foreach (var entity in entities)
        {
            // Snapshot a Thing's whole library, not just its name: the library is the Thing's entire definition.
            var thingSnapshots = entity.Kind == LotEntityKind.Thing
                ? SnapshotThings(entity.Source)
                : (IReadOnlyList<(string, string?)>)Array.Empty<(string, string?)>();

            // A Thing block can define several Things, so it is snapshotted per Thing below rather
            // than by its block name.
            var previousSource = entity.Kind == LotEntityKind.Thing ? null : _snapshots.TryGetSource(entity.Kind, entity.Name);

            object? snapshot = null;
            // Only Actions report compile errors, so only they need a before-and-after comparison
            // of the error list.
            if (entity.Kind == LotEntityKind.Action)
            {
                try
                {
                    // The errors taken before the write are the baseline, so errors the Action
                    // already had do not fail this deploy.
                    snapshot = _errors.GetAllErrors(entity.Name);
                }
                catch (Exception ex)
                {
                    // Reading errors failed before this entity was written, so only the earlier
                    // entities are unwound.
                    return Rollback(added, user, entity.Name, ex.Message);
                }
            }

            var addResult = _executor.Execute(entity.AddToken, entity.Source, user);
            if (!addResult.Success)
                return Rollback(added, user, entity.Name,
                    string.IsNullOrWhiteSpace(addResult.Message) ? $"Failed to add {entity.Kind} '{entity.Name}'." : addResult.Message);

            // Recorded only once the entity is written, so a failed write can never be "rolled back".
            added.Add(new AppliedEntity(entity, previousSource) { ThingSnapshots = thingSnapshots });

            if (entity.Kind == LotEntityKind.Action)
            {
                object? after;
                try
                {
                    after = _errors.GetAllErrors(entity.Name);
                }
                catch (Exception ex)
                {
                    // This entity is already in the applied list, so the rollback undoes it too.
                    return Rollback(added, user, entity.Name, ex.Message);
                }

                // The errors are handed back with the rollback so the caller can see what failed
                // to compile.
                if (HasNewCompileErrors(snapshot, after))
                    return Rollback(added, user, entity.Name,
                        $"Action '{entity.Name}' reported compile errors.", after);
            }
        }

        // On success the names are reported in the order they were deployed.
        var deployed = new string[added.Count];
        for (int i = 0; i < added.Count; i++)
            deployed[i] = added[i].Entity.Name;

        return new DeployLotResult { Success = true, RolledBack = false, Deployed = deployed };
    }

    /// <summary>
    /// Flags a rise in the declared count or any message not seen before. For example, a count
    /// going from 2 to 2 with one message reworded still counts as new.
    /// </summary>
    internal static bool HasNewCompileErrors(object? snapshot, object? after)
    {
        // A null or unparseable payload counts as zero errors with no messages.
        var before = ParseErrors(snapshot);
        var current = ParseErrors(after);

        if (current.Count > before.Count)
        {
            return true;
        }

        foreach (var message in current.Messages)
        {
            if (!before.Messages.Contains(message))
            {
                return true;
            }
        }

        return false;
    }

    private static ParsedErrors ParseErrors(object? payload)
    {
        if (payload is null)
        {
            return new ParsedErrors(0, new HashSet<string>());
        }

        try
        {
            // Round-trips through JSON so any payload type, typed object or JsonElement, is read
            // the same way.
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(payload));
            var root = doc.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
            {
                return new ParsedErrors(0, new HashSet<string>());
            }

            var messages = new HashSet<string>(StringComparer.Ordinal);
            if (root.TryGetProperty("errors", out var errorsEl) && errorsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in errorsEl.EnumerateArray())
                {
                    // Raw JSON text is used as the identity of each error, so a change in any
                    // field makes it a different message.
                    messages.Add(item.GetRawText());
                }
            }

            int count = messages.Count;
            // A numeric "count" overrides the number of messages, because the list may not hold
            // every error.
            if (root.TryGetProperty("count", out var countEl) && countEl.ValueKind == JsonValueKind.Number
                && countEl.TryGetInt32(out var declared))
            {
                count = declared;
            }

            return new ParsedErrors(count, messages);
        }
        catch (JsonException)
        {
            return new ParsedErrors(0, new HashSet<string>());
        }
    }

    /// <summary>
    /// Keeps going past individual failures, collecting each message, so one failed undo does not
    /// leave later entities un-rolled-back.
    /// </summary>
    private DeployLotResult Rollback(IReadOnlyList<AppliedEntity> added, string user,
        string failedEntity, string error, object? actionErrors = null)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(error))
            parts.Add(error);

        var removed = new List<string>();
        var restored = new List<string>();

        // Unwound in reverse order, so one entity's removal can never strand a later one that references it.
        for (int i = added.Count - 1; i >= 0; i--)
        {
            var (entity, previousSource) = added[i];

            // A Thing is snapshotted as its whole library (see SnapshotThings / RollbackThings).
            if (entity.Kind == LotEntityKind.Thing)
            {
                // ThingSnapshots is filled for every Thing entity, so the broker is put back one
                // Thing at a time.
                RollbackThings(added[i].ThingSnapshots, user, parts, removed, restored);
            }
            else if (previousSource is null)
            {
                // The entity did not exist before the deploy, so it is removed by name.
                var removeResult = _executor.Execute(entity.RemoveToken, entity.Name, user);
                if (removeResult.Success)
                    removed.Add(entity.Name);
                else
                    parts.Add(string.IsNullOrWhiteSpace(removeResult.Message)
                        ? $"Failed to remove {entity.Kind} '{entity.Name}'."
                        : removeResult.Message);
            }
            else
            {
                // The entity existed before, so its old source is re-added, which overwrites the
                // deployed version.
                var restoreResult = _executor.Execute(entity.AddToken, previousSource, user);
                if (restoreResult.Success)
                    restored.Add(entity.Name);
                else
                    parts.Add(string.IsNullOrWhiteSpace(restoreResult.Message)
                        ? $"Failed to restore the previous definition of {entity.Kind} '{entity.Name}'."
                        : $"Failed to restore the previous definition of {entity.Kind} '{entity.Name}': {restoreResult.Message}");
            }
        }

        // Deployed is empty because nothing from this deploy is left in place after the rollback.
        return new DeployLotResult
        {
            Success = false,
            RolledBack = true,
            Deployed = Array.Empty<string>(),
            RolledBackRemoved = removed,
            RolledBackRestored = restored,
            FailedEntity = failedEntity,
            Error = string.Join("; ", parts),
            ActionErrors = actionErrors,
        };
    }

    /// <summary>
    /// The name and stored source of every Thing a library source defines, each looked up in the broker.
    /// </summary>
    private IReadOnlyList<(string Name, string? Source)> SnapshotThings(string source)
    {
        // The source is parsed only for names. Each name is then looked up in the broker for the
        // definition it held before.
        var names = Things.ThingParser.Parse(source).Definitions.Select(definition => definition.Name).ToArray();
        var snapshots = new List<(string Name, string? Source)>(names.Length);
        foreach (var name in names)
            snapshots.Add((name, _snapshots.TryGetSource(LotEntityKind.Thing, name)));
        return snapshots;
    }

    private void RollbackThings(IReadOnlyList<(string Name, string? Source)> snapshots, string user,
        List<string> parts, List<string> removed, List<string> restored)
    {
        // Things are undone in reverse of their order in the library, matching the order the
        // entities themselves are unwound.
        for (int i = snapshots.Count - 1; i >= 0; i--)
        {
            var (thingName, previousSource) = snapshots[i];
            if (previousSource is null)
            {
                var removeResult = _executor.Execute("-removeThing", thingName, user);
                if (removeResult.Success)
                    removed.Add(thingName);
                else
                    parts.Add(string.IsNullOrWhiteSpace(removeResult.Message)
                        ? $"Failed to remove {LotEntityKind.Thing} '{thingName}'."
                        : removeResult.Message);
            }
            else
            {
                var restoreResult = _executor.Execute("-addThing", previousSource, user);
                if (restoreResult.Success)
                    restored.Add(thingName);
                else
                    parts.Add(string.IsNullOrWhiteSpace(restoreResult.Message)
                        ? $"Failed to restore the previous definition of {LotEntityKind.Thing} '{thingName}'."
                        : $"Failed to restore the previous definition of {LotEntityKind.Thing} '{thingName}': {restoreResult.Message}");
            }
        }
    }

    /// <summary>
    /// A single entity of a deployment, together with everything needed to put the broker back exactly the
    /// way it was: the source the entity was replaced with (<c>null</c> when it was created by the deploy)
    /// and the per-Thing snapshot of a Lot <c>THING</c> block.
    /// </summary>
    /// <param name="Entity">The entity as it was written to the broker.</param>
    /// <param name="PreviousSource">The source this entity <i>replaced</i>, or <c>null</c> if it was created.</param>
    private readonly record struct AppliedEntity(
        LotEntity Entity,
        string? PreviousSource)
    {
        /// <summary>
        /// For a Lot <c>THING</c> block only: one entry per <c>DEFINE THING</c> inside it, giving the Thing
        /// library source that existed before the deploy (<c>null</c> when that Thing itself was created by the
        /// deploy). Empty for a non-Thing entity, whose whole state lives in its own library.
        /// </summary>
        public IReadOnlyList<(string Name, string? Source)> ThingSnapshots { get; init; } = Array.Empty<(string, string?)>();

        /// <summary>
        /// A Thing entity is never counted as created, since its state lives in ThingSnapshots.
        /// </summary>
        public bool WasCreated => PreviousSource is null && ThingSnapshots.Count == 0;
    }

    private readonly record struct ParsedErrors(int Count, HashSet<string> Messages);
}
