using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace TalroTix.Clustering.Storage;

/// <summary>
/// Single-flight background checkpointer shared by the namespace stores. One in-flight
/// checkpoint per store instance; triggers arriving while one runs are dropped — the
/// trigger policy fires again on the next entries, so nothing is lost.
///
/// The mutation path pays only TryBegin and hands the already-captured image to a
/// background task: serialising and committing the checkpoint (and the WAL truncation
/// behind it) happen off the mutation path.
/// </summary>
internal sealed class BackgroundCheckpointer
{
    private readonly MqttWal _wal;
    private readonly string _meta;
    /// <summary>
    /// 1 while a checkpoint is in flight, 0 otherwise; changed only via Interlocked or Volatile.
    /// </summary>
    private int _running;

    public BackgroundCheckpointer(MqttWal wal, string meta)
    {
        _wal = wal ?? throw new ArgumentNullException(nameof(wal));
        _meta = meta;
    }

    /// <summary>Run the checkpoint inline instead of on a ThreadPool task, so it cannot outlive the
    /// store that triggered it. The background commit is how the mutation path avoids paying the snapshot write.</summary>
    internal static bool RunInline { get; set; }

    /// <summary>
    /// Begin a checkpoint if none is running. Returns the last covered record
    /// sequence (what the caller serialises its image at, right after this), or
    /// -1 when one is already in flight.
    /// </summary>
    public long TryBegin()
    {
        // Only the caller that moves 0 to 1 proceeds; others get -1 and must not call Run.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return -1;
        // If preparing throws, the flag is cleared so later triggers can try again.
        try { return _wal.PrepareCheckpoint(); }
        catch { Volatile.Write(ref _running, 0); throw; }
    }

    /// <summary>
    /// Hand the captured image to the background: serialize, persist, then
    /// commit + truncate. Exceptions are logged, never surfaced to the mutation
    /// that triggered the checkpoint — the WAL is intact, so a failed attempt
    /// only defers log reclamation to the next trigger.
    /// </summary>
    public void Run<T>(long coveredSequence, T capture, Func<T, byte[]> serialize)
    {
        // The inline path runs on the caller's thread, so the mutation pays the serialise and
        // write cost.
        if (RunInline)
        {
            Commit(coveredSequence, capture, serialize);
            return;
        }
        // Fire and forget; Commit handles every exception itself, so the task never faults.
        _ = Task.Run(() => Commit(coveredSequence, capture, serialize));
    }

    private void Commit<T>(long coveredSequence, T capture, Func<T, byte[]> serialize)
    {
        try
        {
            // serialize runs here, off the mutation path, so capture must not change after it is
            // handed over.
            _wal.CommitCheckpoint(coveredSequence, _meta, serialize(capture));
        }
        catch (ObjectDisposedException)
        {
            // shutting down — the store's final snapshot + commit covers the image
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "{Store} checkpoint failed (log keeps growing until the next attempt)", _meta);
        }
        finally
        {
            // Cleared in finally so a failed or cancelled commit never leaves checkpoints blocked.
            Volatile.Write(ref _running, 0);
        }
    }
}
