using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Serilog;

namespace TalroTix.Clustering.Storage;

public sealed partial class MqttWal
{
    /// <summary>
    /// Appends one record and returns its sequence. With FsyncAlways the record is made
    /// crash-durable before this returns (group-committed with concurrent appenders);
    /// otherwise durability lands within FsyncIntervalMs via the background flusher.
    /// </summary>
    public long Append(WalRecord record)
    {
        if (record == null) throw new ArgumentNullException(nameof(record));

        long seq;
        lock (_lock)
        {
            ThrowIfDisposed();
            // Sequences are issued under _lock and rise by exactly 1, so the log has no gaps;
            // segment GC relies on that.
            seq = ++_lastSequence;
            record.Sequence = seq;
            // A caller-set timestamp is kept; only 0 means "unset".
            if (record.TimestampTicks == 0) record.TimestampTicks = DateTime.UtcNow.Ticks;

            var encoded = _codec.Encode(record);
            // Encoded records must not contain newlines, because recovery splits frames on them.
            _writer.WriteLine(encoded); // newline is the frame delimiter
            _writer.Flush();            // → OS (readable immediately). fsync to media is FsyncIfDirty's job, below.
            // "Written to the OS" is now true for this record; a later fsync of the handle
            // makes everything up to this number durable.
            Volatile.Write(ref _writtenSequence, seq);
            Interlocked.Increment(ref _appendCount);
            Interlocked.Add(ref _bytesWritten, encoded.Length + Environment.NewLine.Length);

            // Rolling happens after the write, so a segment can grow past the limit by one record.
            // A failed roll (already logged) does not fail this written record; the segment stays
            // current and the next append or fsync tries again.
            if (_current.Length >= _maxSegmentBytes)
            {
                try { RollSegment(); } catch (IOException) { }
            }
        }

        // Runs outside _lock so other appenders can keep writing while this one waits; one fsync
        // can then cover all of them.
        if (_fsyncAlways) EnsureDurable(seq);
        return seq;
    }

    /// <summary>
    /// Blocks until <paramref name="sequence"/> is crash-durable — i.e. an fsync of the
    /// newest segment file has completed covering it. Concurrent callers race for
    /// <c>_fsyncLock</c>; the loser re-checks the durable horizon under the lock and
    /// returns immediately when the winner’s flush already covered its record.
    /// </summary>
    public void EnsureDurable(long sequence)
    {
        // Lock-free check: if an earlier fsync already covered this sequence, return without
        // taking any lock.
        if (Volatile.Read(ref _durableSequence) >= sequence) return; // fast path

        lock (_fsyncLock)
        {
            // Re-checked under the lock, because the fsync that held it may have covered this
            // sequence.
            if (Volatile.Read(ref _durableSequence) >= sequence) return; // a concurrent flush won

            SafeFileHandle handle;
            long flushThrough;
            lock (_lock)
            {
                if (_disposed) return;
                // The horizon is read together with the handle under _lock, so the fsync cannot
                // claim records that were written to a different segment.
                flushThrough = Volatile.Read(ref _writtenSequence);
                handle = _current.SafeFileHandle;
            }

            // Runs outside _lock so appends continue while the disk flush is in progress.
            FlushHandle(handle);
            AdvanceDurable(flushThrough);
        }
    }

    /// <summary>
    /// Step 1 of a split checkpoint: under the main lock, roll to a fresh segment so every
    /// record up to the returned horizon lives in sealed segments, then return that horizon.
    /// </summary>
    public long PrepareCheckpoint()
    {
        lock (_lock)
        {
            ThrowIfDisposed();
            // The roll fsyncs the old segment, so every record up to the returned horizon is both
            // sealed and durable.
            RollSegment();
            // Every record ≤ _lastSequence is now in a sealed segment (roll flushed/fsync'd
            // the old one; any interleaved EnsureDurable covered it too). New records land in
            // the fresh segment > horizon, so the on-disk snapshot is consistent with it.
            return _lastSequence;
        }
    }

    /// <summary>
    /// Step 2 of a split checkpoint: write the snapshot file durably, publish it, then GC
    /// segments it fully covers. Runs concurrently with appends — the snapshot itself is
    /// taken by the caller (under briefer surface locks), not here.
    /// <para>
    /// GC keeps any segment that still holds a needed record: a segment starting at seg_i is
    /// fully ≤ horizon iff the FOLLOWING segment starts at ≤ horizon+1 (segments are
    /// contiguous by construction — a roll never leaves a seq gap). The newest segment is
    /// never GC'd (it receives appends).
    /// </para>
    /// </summary>
    public void CommitCheckpoint(long coveredSequence, string snapshotMeta, byte[] snapshotPayload)
    {
        lock (_checkpointLock)
        {
            // Stale or repeated horizons are ignored, so checkpoints committed out of order never
            // replace a newer snapshot.
            if (_disposed || coveredSequence <= Volatile.Read(ref _snapshotSequence)) return;

            var path = SnapshotPath(coveredSequence);
            var tmp = path + ".tmp";
            // Written and fsynced under a temporary name, then renamed into place, so a crash
            // leaves either no snapshot or a complete one.
            WriteSnapshotFile(tmp, coveredSequence, snapshotMeta, snapshotPayload);
            File.Move(tmp, path, overwrite: true);
            // Published only after the rename, so GC never runs on a horizon that does not yet
            // exist on disk.
            Volatile.Write(ref _snapshotSequence, coveredSequence);

            // Segment GC (in segment-first-seq order; the newest segment is segs[^1]).
            var segs = ListSegments().OrderBy(s => s.Seq).ToList();
            for (var i = 0; i < segs.Count - 1; i++)
            {
                // Example: segments start at 1, 50 and 120, with a horizon of 119. The segment
                // starting at 1 goes, because 50 ≤ 120. The segment starting at 50 also goes,
                // because 120 ≤ 120. The segment starting at 120 is kept.
                if (segs[i + 1].Seq <= coveredSequence + 1) TryDelete(segs[i].Path);
            }

            // Snapshot GC: keep only the newest committed one.
            foreach (var old in ListSnapshots().Where(s => s.Seq < coveredSequence))
                TryDelete(old.Path);
        }
    }

    /// <summary>Convenience for the common case where nothing mutates between the two steps
    /// (e.g. lazy checkpoint at startup, or a session store that doesn't need the split).</summary>
    public long WriteCheckpoint(string snapshotMeta, byte[] snapshotPayload)
    {
        // Nothing in this method stops the caller's state from changing between these two steps;
        // the payload must describe the state as it stood at the returned horizon.
        var seq = PrepareCheckpoint();
        CommitCheckpoint(seq, snapshotMeta, snapshotPayload);
        return seq;
    }
}
