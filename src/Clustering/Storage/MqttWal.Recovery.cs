using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Serilog;

namespace TalroTix.Clustering.Storage;

public sealed partial class MqttWal
{
    // ------------------------------------------------------------ recovery

    /// <summary>
    /// Replays everything from the newest committed checkpoint snapshot forward: that
    /// snapshot record first (if any), then every record after it in sequence order. Corrupt
    /// records (CRC mismatch, partial frame, interrupted filesystem append) are counted, not
    /// fatal — a torn tail is the *expected* artifact of a crash mid-append, and recovery's
    /// contract is: everything acknowledged before the crash is before this tail too, because
    /// acknowledgement under FsyncAlways fsyncs first.
    /// </summary>
    public WalRecoveryResult Recover()
    {
        lock (_lock)
        {
            var records = new List<WalRecord>();
            var corrupt = 0;

            var snapshot = ReadNewestSnapshot();
            var horizon = 0L;
            if (snapshot != null)
            {
                horizon = snapshot.Sequence;
                records.Add(snapshot);
            }

            foreach (var seg in ListSegments().OrderBy(s => s.Seq))
            {
                foreach (var line in ReadLinesSafe(seg.Path))
                {
                    var rec = _codec.Decode(line);
                    if (rec == null) { corrupt++; continue; }
                    // A record at or below the horizon can still be present when its segment was
                    // not deleted; skipping it avoids applying it twice.
                    if (rec.Sequence <= horizon) continue; // already in the snapshot
                    records.Add(rec);
                }
            }

            // Multiple checkpoints coalesced to the last one.
            var lastCheckpoint = records.FindLastIndex(r => r.Type == WalRecordType.Checkpoint);
            // Records before the last checkpoint are dropped, so replay starts from that
            // checkpoint's full state.
            if (lastCheckpoint > 0) records.RemoveRange(0, lastCheckpoint);

            // Never lowers the head, which the constructor has already raised from the files on
            // disk.
            if (records.Count > 0) _lastSequence = Math.Max(_lastSequence, records[^1].Sequence);
            if (corrupt > 0) Log.Warning("MqttWal[{Dir}]: skipped {Count} corrupt/torn record(s) during recovery", _dir, corrupt);

            return new WalRecoveryResult { Records = records, CorruptRecords = corrupt };
        }
    }

    // ------------------------------------------------------------ segments + fsync

    private void OpenNewestSegmentForAppend()
    {
        var newest = ListSegments().OrderByDescending(s => s.Seq).FirstOrDefault();
        // A FirstOrDefault on an empty segment list yields a default tuple, so a null path means
        // there are no segments.
        if (newest.Path != null)
        {
            // Advance the head past every record already on disk in the newest segment so the
            // next append gets a strictly-greater, gapless sequence. Reading these also
            // identifies a torn final line (CRC/parse fail → skipped here; the next record we
            // write goes on its own fresh line because we open with FileMode.Append and then
            // force a newline if the file doesn't already end with one).
            _lastSequence = Math.Max(_lastSequence, newest.Seq - 1);
            foreach (var line in ReadLinesSafe(newest.Path))
            {
                var rec = _codec.Decode(line);
                if (rec != null && rec.Sequence > _lastSequence) _lastSequence = rec.Sequence;
            }

            _currentSegmentFirstSeq = newest.Seq;
            _current = new FileStream(newest.Path, FileMode.Append, FileAccess.Write, FileShare.Read);
            // Checked after opening for append, so the newline seal is added before any new record
            // shares a line with the torn fragment.
            if (_current.Length > 0 && !FileEndsWithNewline(newest.Path))
            {
                // A kill mid-write left the final line without its '\n'. Seal it by appending
                // one (the partial fragment, if any, fails its CRC/parse and is counted
                // corrupt during Recover without ever being delivered).
                var nl = Encoding.UTF8.GetBytes(Environment.NewLine);
                _current.Write(nl, 0, nl.Length);
                // Fsynced at once, so the seal is durable before new records start following it.
                _current.Flush(flushToDisk: true);
            }
        }
        else
        {
            // With no segments on disk, the head is the snapshot horizon, or 0, so the first
            // segment is named for the next sequence.
            _currentSegmentFirstSeq = _lastSequence + 1;
            _current = new FileStream(SegmentPath(_currentSegmentFirstSeq), FileMode.CreateNew,
                FileAccess.Write, FileShare.Read);
        }

        // AutoFlush is off; Append flushes explicitly once per record.
        _writer = new StreamWriter(_current) { AutoFlush = false };
    }

    /// <summary>Seal current segment (fsync) and open a fresh one. Caller holds the lock.</summary>
    private void RollSegment()
    {
        try
        {
            _writer.Flush();
            var sw = Stopwatch.GetTimestamp();
            _current.Flush(flushToDisk: true); // seal the old segment's bytes before anyone trusts it
            RecordFsync(sw);
            // Everything written to the sealed segment is now on durable media.
            // CAS-guarded so we never move the horizon backwards when a concurrent
            // EnsureDurable already covered part of this.
            AdvanceDurable(Volatile.Read(ref _writtenSequence));
        }
        catch (Exception e)
        {
            // the old segment is not sealed; surface the failure instead of rolling past it
            Log.Warning(e, "MqttWal[{Dir}]: fsync failed while sealing segment", _dir);
            throw;
        }

        // Runs only after the old segment is sealed, so the new segment then replaces the old handle.
        _writer.Dispose();
        _current.Dispose();

        _currentSegmentFirstSeq = _lastSequence + 1;
        var path = SegmentPath(_currentSegmentFirstSeq);
        // Appends to an existing file, such as one left after the disposed-handle path or a
        // restart, instead of failing on CreateNew.
        _current = new FileStream(path, File.Exists(path) ? FileMode.Append : FileMode.CreateNew,
            FileAccess.Write, FileShare.Read);
        _writer = new StreamWriter(_current) { AutoFlush = false };
    }

    /// <summary>Background flusher: fsyncs the newest segment when unfsynced bytes exist.</summary>
    private void FsyncIfDirty()
    {
        try
        {
            // Exceptions are logged at Debug and swallowed, so a failing disk never kills the
            // timer thread.
            var written = Volatile.Read(ref _writtenSequence);
            if (written > Volatile.Read(ref _durableSequence))
                EnsureDurable(written);
        }
        catch (Exception e)
        {
            Log.Debug(e, "MqttWal[{Dir}]: group-commit fsync failed", _dir);
        }
    }

    /// <summary>
    /// Makes everything previously written to the given segment file handle durable on
    /// media (OS cache → media) and records the fsync timing.
    /// </summary>
    private void FlushHandle(SafeFileHandle handle)
    {
        var sw = Stopwatch.GetTimestamp();
        try
        {
            RandomAccess.FlushToDisk(handle);
        }
        catch (ObjectDisposedException)
        {
            // A concurrent roll (or Dispose) disposed the file we were flushing. That's fine:
            // RollSegment/Dispose fsync'd and disposed it correctly, and the guards around here
            // re-check the horizon anyway. Re-throwing would only surface a benign race.
        }
        RecordFsync(sw);
    }

    private void RecordFsync(long startTimestamp)
    {
        Interlocked.Increment(ref _fsyncCount);
        // Converts Stopwatch ticks to microseconds; for example, 30,000 ticks at a frequency of
        // 10,000,000 gives 3,000 µs.
        var micros = (Stopwatch.GetTimestamp() - startTimestamp) * 1_000_000 / Stopwatch.Frequency;
        Interlocked.Exchange(ref _lastFsyncMicros, micros);
    }

    private void AdvanceDurable(long target)
    {
        long observed;
        do
        {
            observed = Volatile.Read(ref _durableSequence);
            if (target <= observed) return;
        }
        while (Interlocked.CompareExchange(ref _durableSequence, target, observed) != observed);
    }

    // ------------------------------------------------------------ files

    private string SegmentPath(long firstSeq) =>
        Path.Combine(_dir, $"{SegmentPrefix}{firstSeq:D12}{SegmentSuffix}");

    private string SnapshotPath(long seq) =>
        Path.Combine(_dir, $"{SnapshotPrefix}{seq:D12}{SnapshotSuffix}");

    private IEnumerable<(string Path, long Seq)> ListSegments()
    {
        if (!Directory.Exists(_dir)) yield break;
        foreach (var f in Directory.EnumerateFiles(_dir, SegmentPrefix + "*" + SegmentSuffix))
        {
            var name = Path.GetFileNameWithoutExtension(f);
            // Files whose name does not parse as a number are ignored, which also skips stray
            // files such as .tmp snapshots.
            if (long.TryParse(name.AsSpan(SegmentPrefix.Length), out var seq)) yield return (f, seq);
        }
    }

    private IEnumerable<(string Path, long Seq)> ListSnapshots()
    {
        if (!Directory.Exists(_dir)) yield break;
        foreach (var f in Directory.EnumerateFiles(_dir, SnapshotPrefix + "*" + SnapshotSuffix))
        {
            var name = Path.GetFileNameWithoutExtension(f);
            if (long.TryParse(name.AsSpan(SnapshotPrefix.Length), out var seq)) yield return (f, seq);
        }
    }

    private (string Path, long Seq) NewestSnapshot()
    {
        foreach (var s in ListSnapshots().OrderByDescending(s => s.Seq))
        {
            // A newer snapshot that is corrupt is passed over in favour of the next-older one that
            // validates.
            if (TryReadSnapshotFile(s.Path) != null) // validate CRC rather than trusting the name
                return s;
        }
        return (null, 0);
    }

    private WalRecord ReadNewestSnapshot()
    {
        foreach (var s in ListSnapshots().OrderByDescending(s => s.Seq))
        {
            var rec = TryReadSnapshotFile(s.Path);
            if (rec != null) return rec;
            Log.Warning("MqttWal[{Dir}]: ignoring unreadable snapshot {Path}", _dir, s.Path);
        }
        return null;
    }

    private static void WriteSnapshotFile(string path, long seq, string meta, byte[] payload)
    {
        var metaBytes = meta == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(meta);
        payload ??= Array.Empty<byte>();

        // magic + seq + createdTicks + metaLen + meta + payloadLen + payload + crc
        var total = SnapshotMagic.Length + 8 + 8 + 4 + metaBytes.Length + 4 + payload.Length;
        // Four extra bytes hold the CRC footer; the CRC covers every byte before it.
        var buf = new byte[total + 4];
        var span = buf.AsSpan();
        var o = 0;
        SnapshotMagic.CopyTo(span); o += SnapshotMagic.Length;
        BinaryPrimitives.WriteInt64LittleEndian(span.Slice(o, 8), seq); o += 8;
        BinaryPrimitives.WriteInt64LittleEndian(span.Slice(o, 8), DateTime.UtcNow.Ticks); o += 8;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(o, 4), metaBytes.Length); o += 4;
        metaBytes.CopyTo(span.Slice(o)); o += metaBytes.Length;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(o, 4), payload.Length); o += 4;
        payload.CopyTo(span.Slice(o)); o += payload.Length;
        var crc = new Crc32Builder();
        crc.Append(span.Slice(0, o));
        // Example: with 10 bytes of meta and 100 of payload, the body is 8+8+8+4+10+4+100 = 142
        // bytes and the file is 146.
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(o, 4), crc.GetValue());

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        fs.Write(buf, 0, buf.Length);
        fs.Flush(flushToDisk: true);
    }

    private static WalRecord TryReadSnapshotFile(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            var span = bytes.AsSpan();
            // The smallest valid file has empty meta and payload: magic, seq, ticks, two lengths
            // and the CRC, which is 32 bytes.
            var minSize = SnapshotMagic.Length + 8 + 8 + 4 + 4 + 4;
            if (bytes.Length < minSize || !span.Slice(0, SnapshotMagic.Length).SequenceEqual(SnapshotMagic))
                return null;

            var footerOffset = bytes.Length - 4;
            var crc = new Crc32Builder();
            crc.Append(span.Slice(0, footerOffset));
            if (crc.GetValue() != BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(footerOffset))) return null;

            var o = SnapshotMagic.Length;
            var seq = BinaryPrimitives.ReadInt64LittleEndian(span.Slice(o, 8));
            o += 8;
            var createdTicks = BinaryPrimitives.ReadInt64LittleEndian(span.Slice(o, 8));
            o += 8;
            var metaLen = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(o, 4));
            o += 4;
            // Lengths are bounds-checked before slicing, so a CRC-valid but inconsistent file is
            // rejected instead of reading past its end.
            if (metaLen < 0 || o + metaLen + 4 > footerOffset) return null;
            var meta = Encoding.UTF8.GetString(span.Slice(o, metaLen));
            o += metaLen;
            var payloadLen = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(o, 4));
            o += 4;
            // The payload must end exactly at the footer; any leftover bytes mean the file is
            // invalid.
            if (payloadLen < 0 || o + payloadLen != footerOffset) return null;
            var payload = span.Slice(o, payloadLen).ToArray();

            return new WalRecord
            {
                Type = WalRecordType.Checkpoint,
                Sequence = seq,
                TimestampTicks = createdTicks,
                Meta = meta,
                Payload = payload
            };
        }
        catch
        {
            // torn/partial snapshot (crash mid-write or mid-rename) — treated as "not a snapshot"
            return null;
        }
    }

    private void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) { Log.Debug(e, "MqttWal[{Dir}]: failed to delete {Path}", _dir, path); }
    }

    private static bool FileEndsWithNewline(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        if (fs.Length == 0) return true;
        fs.Seek(-1, SeekOrigin.End);
        var last = fs.ReadByte();
        // A trailing '\r' also counts, so a line ending cut off after its CR is not sealed a
        // second time.
        return last == '\n' || last == '\r';
    }

    private static IEnumerable<string> ReadLinesSafe(string path)
    {
        // FileShare.ReadWrite lets this read a segment while the append handle is still open on
        // it.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(fs);
        string line;
        while ((line = reader.ReadLine()) != null) yield return line;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(MqttWal));
    }
}
