using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Serilog;

namespace TalroTix.Clustering.Storage;

/// <summary>
/// Append-only MQTT write-ahead log: numbered segments, CRC-checked records, torn-tail
/// tolerant recovery, fsync modes (per-commit or group commit), and checkpoint snapshots
/// with deterministic segment GC. File layout, in the configured directory:
/// <c>segment-%012d.wal</c> and <c>checkpoint-%012d.snap</c> where <c>%012d</c> is the
/// zero-padded sequence of the first record the file contains / covers. Together the two
/// file sets ARE the durable store — there is no central oplog.
/// Thread-safe. Implemented as a partial class: <c>MqttWal.cs</c> (core, metrics, dispose), plus
/// <c>MqttWal.Write.cs</c> (append/fsync/checkpoint) and <c>MqttWal.Recovery.cs</c>
/// (recover/segments/snapshot files).
/// </summary>
public sealed partial class MqttWal : IDisposable
{
    private const string SegmentPrefix = "segment-";
    private const string SegmentSuffix = ".wal";
    private const string SnapshotPrefix = "checkpoint-";
    private const string SnapshotSuffix = ".snap";
    /// <summary>
    /// Written first in every snapshot file; a file whose leading bytes differ is rejected before
    /// its CRC is even checked.
    /// </summary>
    private static readonly byte[] SnapshotMagic = Encoding.ASCII.GetBytes("CFSNAP1\n"); // 8-byte file magic

    private readonly string _dir;
    private readonly IWalCodec _codec;
    private readonly bool _fsyncAlways;
    private readonly int _fsyncIntervalMs;
    private readonly long _maxSegmentBytes;

    private readonly object _lock = new();      // append/roll critical section
    private readonly object _fsyncLock = new(); // one writer of fsyncs at a time (group commit)
    private readonly object _checkpointLock = new(); // one checkpoint at a time

    private FileStream _current;
    private StreamWriter _writer;
    private long _currentSegmentFirstSeq;
    private long _lastSequence;            // last issued, under _lock (snapshot/roll path)
    private long _writtenSequence;         // last record fully written to the OS (flushed), under _lock
    private long _durableSequence;         // last record known fsync’d; read lock-free

    private long _snapshotSequence;        // highest committed checkpoint’s covered sequence
    private Timer _flushTimer;
    private bool _disposed;

    // metrics
    private long _appendCount;
    private long _bytesWritten;
    private long _fsyncCount;
    private long _lastFsyncMicros;

    public MqttWal(string directory, IWalCodec codec, bool fsyncAlways, int fsyncIntervalMs,
        long maxSegmentBytes)
    {
        _dir = directory ?? throw new ArgumentNullException(nameof(directory));
        _codec = codec ?? throw new ArgumentNullException(nameof(codec));
        _fsyncAlways = fsyncAlways;
        // Clamped to at least 1 ms, so a zero or negative interval still gives the flush timer a
        // positive period.
        _fsyncIntervalMs = Math.Max(1, fsyncIntervalMs);
        // Segments are at least 64 KiB, so a tiny configured size cannot force a roll after nearly
        // every append.
        _maxSegmentBytes = Math.Max(65536, maxSegmentBytes);

        Directory.CreateDirectory(_dir);
        // Only a snapshot whose CRC verifies counts; with none readable the horizon starts at 0.
        _snapshotSequence = NewestSnapshot().Seq;
        // lastSequence is at least the checkpoint horizon (its segments may even be GC'd
        // away entirely if the checkpoint committed without a later roll) and at least what
        // is on disk (includes a possibly-recovered torn tail, whose records may be partially
        // present but never part of any delivered batch if their fsync didn't complete).
        _lastSequence = _snapshotSequence;
        // Must run after _snapshotSequence is known, because the first new segment is named
        // _lastSequence + 1 when no segment exists.
        OpenNewestSegmentForAppend(); // also advances _lastSequence past every on-disk record
        // Set after the open, so the written and durable horizons start at the recovered head and
        // the first fsync only covers later appends.
        _writtenSequence = _lastSequence; // everything readable at startup is in the OS cache; count it as written (fsync, not write, is what's unknown)
        _durableSequence = _lastSequence; // assume durable at startup; the files we just read were already on disk

        if (!_fsyncAlways)
        {
            // Without FsyncAlways, this timer is the only thing that fsyncs between segment rolls;
            // with it, each Append fsyncs for itself.
            _flushTimer = new Timer(_ => FsyncIfDirty(), null, _fsyncIntervalMs, _fsyncIntervalMs);
        }
    }

    /// <summary>WAL directory this instance manages (used by durability replay to find the queue WAL).</summary>
    public string DirectoryPath => _dir;

    /// <summary>Highest issued record sequence (the log’s current head).</summary>
    public long LastSequence { get { lock (_lock) return _lastSequence; } }

    // ------------------------------------------------------------ metrics

    public long AppendCount => Interlocked.Read(ref _appendCount);
    public long BytesWritten => Interlocked.Read(ref _bytesWritten);
    public long FsyncCount => Interlocked.Read(ref _fsyncCount);
    public long LastFsyncMicros => Interlocked.Read(ref _lastFsyncMicros);

    // ------------------------------------------------------------ lifetime

    public void Dispose()
    {
        // Taken in the same order as CommitCheckpoint, then EnsureDurable, then Append, so Dispose
        // cannot deadlock against them and waits for any fsync or checkpoint in progress.
        lock (_checkpointLock) lock (_fsyncLock) lock (_lock)
        {
            // Repeat calls do nothing.
            if (_disposed) return;
            _disposed = true;
            try { _flushTimer?.Dispose(); } catch { }
            // Gives a final fsync so buffered records are durable on shutdown; failures are
            // swallowed so the handles still get disposed.
            try { _writer?.Flush(); _current?.Flush(flushToDisk: true); } catch { }
            try { _writer?.Dispose(); } catch { }
            try { _current?.Dispose(); } catch { }
        }
    }
}

/// <summary>Result of scanning the WAL from the newest checkpoint forward.</summary>
public sealed class WalRecoveryResult
{
    /// <summary>Checkpoint snapshot (at most one, first if present) followed by the records
    /// after it, in order. Everything a surface needs to rebuild its domain state.</summary>
    public IReadOnlyList<WalRecord> Records { get; set; } = Array.Empty<WalRecord>();

    /// <summary>Records that failed to decode (CRC mismatch, partial frame, torn tail) and
    /// were skipped.</summary>
    public int CorruptRecords { get; set; }
}
