using Serilog;

namespace TalroTix.Clustering.Lot;

/// <summary>What one pass did. Exposed for diagnostics.</summary>
public sealed record LotReconcileResult(
    bool NothingCommitted,
    long Version,
    int Applied,
    int Removed,
    int Failed)
{
    /// <summary>
    /// Clean depends only on failures; a pass that applied nothing is still clean.
    /// </summary>
    public bool Clean => Failed == 0;
}

/// <summary>
/// Brings this node's entities to the cluster's desired state. Deletes first, then creates and
/// updates, each ordered by <see cref="LotKinds.ApplyRank"/> and then by name.
///
/// Up to five passes, stopping as soon as nothing is committed or the desired version did not
/// move while the pass ran.
/// </summary>
public sealed class LotReconciler
{
    private const int MaxPasses = 5;

    private readonly LotDesiredStateRegistry _desired;
    private readonly Func<LotCapture> _capture;
    private readonly ILotEntityApplier _applier;
    private readonly LotApplyStatus _status;
    private readonly ILotBackup _backup;
    private readonly Func<DateTime> _now;
    private readonly object _gate;

    public LotReconciler(
        LotDesiredStateRegistry desired,
        Func<LotCapture> capture,
        ILotEntityApplier applier,
        LotApplyStatus status,
        ILotBackup backup,
        Func<DateTime>? now = null,
        object? gate = null)
    {
        // Defaults to the shared LoT write lock.
        _gate = gate ?? LotWriteLock.Gate;
        _desired = desired;
        _capture = capture;
        _applier = applier;
        _status = status;
        _backup = backup;
        _now = now ?? (() => DateTime.UtcNow);
    }

    public LotReconcileResult ReconcileOnce()
    {
        // Several callers can reach here; only one pass runs at a time.
        lock (_gate)
        {
            // With no pass run, the result reads as nothing committed at version 0.
            var result = new LotReconcileResult(true, 0, 0, 0, 0);
            for (var pass = 0; pass < MaxPasses; pass++)
            {
                result = RunPass();
                // Stop once nothing is committed, or the desired version is still the one this
                // pass reconciled to.
                if (result.NothingCommitted || _desired.Version == result.Version) break;
            }
            return result;
        }
    }

    private LotReconcileResult RunPass()
    {
        var (version, desired) = _desired.Capture();
        // Version 0 means nothing has been committed, so no local entity is touched.
        if (version == 0)
            return new LotReconcileResult(true, 0, 0, 0, 0);     // nothing committed yet

        var desiredSnapshot = LotSnapshot.From(desired);
        var local = _capture().Snapshot;
        var batch = LotSnapshot.Diff(local, desiredSnapshot);

        // Entities that could not be brought to the desired state in this pass.
        var failed = new HashSet<LotEntityKey>();
        var now = _now();

        // The local definitions this pass will change or remove. A definition that cannot be
        // backed up is not changed or removed.
        var touched = batch.Deletes
            .Select(k => local.TryGet(k, out var e) ? e : null)
            .Concat(batch.Upserts.Select(u => local.TryGet(u.Key, out var e) ? e : null))
            .Where(e => e != null)
            .Select(e => e!)
            .ToList();

        // Every touched key starts out protected and is cleared only once the backup is saved, so
        // a failed save leaves them all unchanged.
        var protectedKeys = new HashSet<LotEntityKey>(touched.Select(e => e.Key));
        if (touched.Count > 0)
        {
            try
            {
                _backup.Save(now, touched);
                // An empty batch makes no backup call, and its keys were never protected.
                protectedKeys.Clear();
            }
            catch (Exception ex)
            {
                Log.Warning(ex,
                    "LoT: could not back up {Count} definition(s) before changing them; leaving them in place.",
                    touched.Count);
                // Protected keys count as failed, so the pass is not clean and the loop retries
                // the backup later.
                foreach (var key in protectedKeys)
                {
                    failed.Add(key);
                    _status.RecordError(key, "not changed: its backup could not be written (" + ex.Message + ")", now);
                }
            }
        }

        var applied = 0;
        var removed = 0;

        // Deleting first is what covers renaming one - the old name is removed, the new one is
        // created.
        foreach (var key in batch.Deletes
                     .Where(k => !protectedKeys.Contains(k))
                     .OrderByDescending(k => LotKinds.ApplyRank(k.Kind))
                     .ThenBy(k => k.Name, StringComparer.Ordinal))
        {
            var result = _applier.Remove(key);
            if (result.Success) { removed++; continue; }

            Fail(key, result.Message);
        }

        foreach (var upsert in batch.Upserts
                     .Where(e => !protectedKeys.Contains(e.Key))
                     .OrderBy(e => LotKinds.ApplyRank(e.Kind))
                     .ThenBy(e => e.Name, StringComparer.Ordinal))
        {
            var result = _applier.Apply(upsert);
            if (result.Success) { applied++; continue; }

            Fail(upsert.Key, result.Message);
        }

        // Errors for entities that went through this pass are cleared, leaving only those that
        // failed now.
        _status.ClearErrorsExcept(failed);
        // The version counts as applied only when every entity of this pass went through; the
        // pass runs again and records it once everything applies.
        if (failed.Count == 0)
            _status.RecordApplied(version, LotDesiredStateRegistry.HashOf(desired));

        // A pass that changed nothing and failed nothing writes no log line.
        if (applied + removed > 0 || failed.Count > 0)
            Log.Information(
                "LoT reconcile to v{Version}: {Applied} applied, {Removed} removed, {Failed} failed.",
                version, applied, removed, failed.Count);

        return new LotReconcileResult(false, version, applied, removed, failed.Count);

        void Fail(LotEntityKey key, string? message)
        {
            failed.Add(key);
            _status.RecordError(key, message, now);
            Log.Warning("LoT: could not bring {Kind} '{Name}' to the cluster's version: {Message}",
                key.Kind, key.Name, message);
        }
    }
}
