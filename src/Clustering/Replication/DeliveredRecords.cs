/*
 * Tracks which (partition, sequence) records have been delivered, as ranges per partition sorted
 * by start, and persists them to a file across restarts. Mark folds each id into a range that
 * already holds it, extends or joins neighbouring ranges, or inserts a new one. Contains answers
 * with a binary search and a timestamp check. The constructor restores the file once through Load,
 * then a timer runs Prune followed by Save. One lock guards all range state, and Save keeps its
 * file I/O outside that lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Serilog;

namespace TalroTix.Clustering.Replication;

/// <summary>
/// The set of records this node has already delivered, kept as ranges of sequences per partition
/// rather than one entry per message id. A lot generates one id per message, so a full reconnect
/// replays essentially every id a session committed — and the guard checks membership for each of
/// those ids on delivery, so keeping them individually turns that check into a scan over millions of
/// entries and freezes the delivery thread. Sequences inside a partition are dense even for a
/// replicated partition, because a writer fills everything between its committed values.
/// </summary>
public sealed class DeliveredRecords : IDisposable
{
    // Normally a disconnect produces one contiguous range per partition; a second range appears only
    // when a peer applied and delivered something this node did not, which is the exact case the
    // guard exists for. The cap is a backstop against a pathological interleaving — dropping the
    // oldest range can let one long-gone message through again.
    private const int MaxRangesPerPartition = 4096;
    /// <summary>
    /// Written as the first byte of the file; Load ignores any file whose first byte differs and
    /// starts empty.
    /// </summary>
    private const byte FileVersion = 1;

    private readonly string _path;
    private readonly TimeSpan _retention;
    private readonly Func<DateTime> _clock;
    private readonly Timer? _timer;
    /// <summary>
    /// Set by every Mark, and by Prune when it removes a range. Save clears it before serializing
    /// and sets it again when the write fails.
    /// </summary>
    private bool _dirty;
    private bool _disposed;
    /// <summary>
    /// Updated only through Interlocked and never under the lock, so the delivery path can bump it
    /// without contending with Mark.
    /// </summary>
    private long _skipped;
    private readonly object _lock = new();
    /// <summary>
    /// Each list is kept sorted by Start so that LowerBound can binary-search it.
    /// </summary>
    private readonly Dictionary<int, List<Range>> _partitions = new();

    public DeliveredRecords(string path, TimeSpan retention, Func<DateTime>? clock = null, bool startTimer = true)
    {
        _path = path;
        _retention = retention;
        // The clock supplies TouchedTicks and the prune cutoff, not the record timestamps, so
        // tests can drive retention without touching ids.
        _clock = clock ?? (() => DateTime.UtcNow);
        Load();
        // The first tick fires five seconds after construction and then every five seconds. With
        // startTimer false, pruning and saving happen only when the caller invokes them.
        _timer = startTimer ? new Timer(_ => Tick(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)) : null;
    }

    public long SkippedTotal => Interlocked.Read(ref _skipped);

    public int RangeCount
    {
        get
        {
            lock (_lock)
            {
                var count = 0;
                foreach (var ranges in _partitions.Values)
                {
                    count += ranges.Count;
                }
                return count;
            }
        }
    }

    public bool Contains(RecordId id)
    {
        if (!id.IsValid) return false;
        lock (_lock)
        {
            if (!_partitions.TryGetValue(id.Partition, out var ranges)) return false;
            var index = IndexOfContaining(ranges, id.Sequence);
            if (index < 0) return false;
            var found = ranges[index];
            // A matching sequence alone is not enough: the id's timestamp must also fall within
            // ten seconds of the range's span. For a range spanning seconds 100 to 400, an id
            // stamped at 408 matches, while one stamped at 420 counts as undelivered.
            return id.Ticks >= found.FirstTicks - TickTolerance && id.Ticks <= found.LastTicks + TickTolerance;
        }
    }

    public void CountSkipped() => Interlocked.Increment(ref _skipped);

    public void Mark(RecordId id)
    {
        if (!id.IsValid) return;
        var now = _clock().Ticks;
        lock (_lock)
        {
            if (!_partitions.TryGetValue(id.Partition, out var ranges))
            {
                ranges = new List<Range>();
                _partitions[id.Partition] = ranges;
            }

            // Example: with ranges [1..5] and [7..9], marking 6 gives index 1. Since 7 > 6 the id
            // is not contained, and both neighbour checks below hold.
            var index = LowerBound(ranges, id.Sequence);
            if (index < ranges.Count && ranges[index].Start <= id.Sequence)
            {
                var range = ranges[index];
                range.FirstTicks = Math.Min(range.FirstTicks, id.Ticks);
                range.LastTicks = Math.Max(range.LastTicks, id.Ticks);
                range.TouchedTicks = now;
                // Range is a struct, so the modified copy has to be written back into the list or
                // the change is lost.
                ranges[index] = range;
            }
            else
            {
                var extendsPrevious = index > 0 && ranges[index - 1].End + 1 == id.Sequence;
                var extendsNext = index < ranges.Count && ranges[index].Start - 1 == id.Sequence;
                if (extendsPrevious)
                {
                    var range = ranges[index - 1];
                    range.End = id.Sequence;
                    range.FirstTicks = Math.Min(range.FirstTicks, id.Ticks);
                    range.LastTicks = Math.Max(range.LastTicks, id.Ticks);
                    range.TouchedTicks = now;
                    ranges[index - 1] = range;
                    // Continuing the example, 6 closes the gap. [7..9] is folded into [1..5] to
                    // give [1..9], and its slot is removed so the list stays sorted.
                    if (extendsNext)
                    {
                        var next = ranges[index];
                        range.End = next.End;
                        range.FirstTicks = Math.Min(range.FirstTicks, next.FirstTicks);
                        range.LastTicks = Math.Max(range.LastTicks, next.LastTicks);
                        range.TouchedTicks = Math.Max(range.TouchedTicks, next.TouchedTicks);
                        ranges[index - 1] = range;
                        ranges.RemoveAt(index);
                    }
                }
                else if (extendsNext)
                {
                    var range = ranges[index];
                    range.Start = id.Sequence;
                    range.FirstTicks = Math.Min(range.FirstTicks, id.Ticks);
                    range.LastTicks = Math.Max(range.LastTicks, id.Ticks);
                    range.TouchedTicks = now;
                    ranges[index] = range;
                }
                else
                {
                    // Inserting at the lower-bound index keeps the list ordered by Start without
                    // re-sorting.
                    ranges.Insert(index, new Range { Start = id.Sequence, End = id.Sequence, FirstTicks = id.Ticks, LastTicks = id.Ticks, TouchedTicks = now });
                    if (ranges.Count > MaxRangesPerPartition)
                    {
                        // Evicts the range with the smallest TouchedTicks, not the one with the
                        // lowest sequence.
                        DropOldest(ranges);
                    }
                }
            }
            _dirty = true;
        }
    }

    public void Prune()
    {
        // Ranges last touched before now minus retention are removed. Mark refreshes TouchedTicks,
        // so a range that keeps being extended survives however old its first record is.
        var cutoff = _clock().Ticks - _retention.Ticks;
        lock (_lock)
        {
            // Iterates over a copy of the keys because empty partitions are removed from the
            // dictionary inside the loop.
            foreach (var partition in new List<int>(_partitions.Keys))
            {
                var ranges = _partitions[partition];
                if (ranges.RemoveAll(r => r.TouchedTicks < cutoff) > 0)
                {
                    _dirty = true;
                }
                if (ranges.Count == 0) _partitions.Remove(partition);
            }
        }
    }

    public void Save()
    {
        if (_path == null) return;
        byte[] bytes;
        lock (_lock)
        {
            if (!_dirty) return;
            _dirty = false; // anything written after this point must be saved again
            using var stream = new MemoryStream();
            // Layout: one version byte, an Int32 range count, then for each range an Int32
            // partition and five Int64 fields, 44 bytes each. Load reads back the same order.
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(FileVersion);
                var total = 0;
                foreach (var ranges in _partitions.Values) total += ranges.Count;
                writer.Write(total);
                foreach (var (partition, ranges) in _partitions)
                {
                    foreach (var range in ranges)
                    {
                        writer.Write(partition);
                        writer.Write(range.Start);
                        writer.Write(range.End);
                        writer.Write(range.FirstTicks);
                        writer.Write(range.LastTicks);
                        writer.Write(range.TouchedTicks);
                    }
                }
            }
            // Only the byte array leaves the lock. The disk write below runs unlocked, so Mark and
            // Contains are not held up by I/O.
            bytes = stream.ToArray();
        }

        try
        {
            var temp = _path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            // Writing to a side file and moving it over the target means an interrupted write
            // leaves the previous file whole instead of truncated.
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            lock (_lock)
            {
                // Marks the data dirty again so that the next tick retries the write.
                _dirty = true;
            }
            Log.Debug(ex, "DeliveredRecords: could not save {Path}", _path);
        }
    }

    private void Load()
    {
        if (_path == null || !File.Exists(_path)) return;
        try
        {
            using var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(_path)));
            // A different version is treated the same as no file at all.
            if (reader.ReadByte() != FileVersion) return;
            var count = reader.ReadInt32();
            var cutoff = _clock().Ticks - _retention.Ticks;
            for (var i = 0; i < count; i++)
            {
                var partition = reader.ReadInt32();
                var range = new Range
                {
                    Start = reader.ReadInt64(),
                    End = reader.ReadInt64(),
                    FirstTicks = reader.ReadInt64(),
                    LastTicks = reader.ReadInt64(),
                    TouchedTicks = reader.ReadInt64(),
                };
                // Skips ranges that have expired, that start at zero or below, or that end before
                // they start. A partition whose ranges are all skipped gets no entry.
                if (range.TouchedTicks < cutoff || range.Start <= 0 || range.End < range.Start) continue;
                if (!_partitions.TryGetValue(partition, out var ranges))
                {
                    ranges = new List<Range>();
                    _partitions[partition] = ranges;
                }
                ranges.Add(range);
            }
            foreach (var ranges in _partitions.Values)
            {
                // Sorting restores the Start order that LowerBound needs, because the file order
                // follows dictionary enumeration.
                ranges.Sort((a, b) => a.Start.CompareTo(b.Start));
            }
        }
        catch (Exception ex)
        {
            // Clears whatever was read before the failure, so a partly read file leaves an empty
            // set rather than a partial one.
            _partitions.Clear();
            Log.Warning(ex, "DeliveredRecords: ignoring an unreadable {Path}; replay copies of delivered messages may be delivered again.", _path);
        }
    }

    private void Tick()
    {
        // Once disposed, a tick that the timer has already queued does nothing.
        if (_disposed) return;
        try
        {
            Prune();
            // Exceptions are caught here because an unhandled exception in a timer callback would
            // end the process.
            Save();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "DeliveredRecords: housekeeping failed");
        }
    }

    private static readonly long TickTolerance = TimeSpan.FromSeconds(10).Ticks;

    // The first range whose end reaches the sequence; it contains the sequence only when it also starts at or before it.
    private static int LowerBound(List<Range> ranges, long sequence)
    {
        int low = 0, high = ranges.Count;
        while (low < high)
        {
            var mid = (low + high) / 2;
            // Example: for [1..5],[10..12] and sequence 7, index 1 is returned, and
            // IndexOfContaining then rejects it because 10 > 7.
            if (ranges[mid].End < sequence) low = mid + 1;
            else high = mid;
        }
        return low;
    }

    private static int IndexOfContaining(List<Range> ranges, long sequence)
    {
        var index = LowerBound(ranges, sequence);
        if (index >= ranges.Count || ranges[index].Start > sequence)
        {
            return -1;
        }
        return index;
    }

    private static void DropOldest(List<Range> ranges)
    {
        var oldest = 0;
        for (var i = 1; i < ranges.Count; i++)
        {
            if (ranges[i].TouchedTicks < ranges[oldest].TouchedTicks)
            {
                oldest = i;
            }
        }
        ranges.RemoveAt(oldest);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer?.Dispose();
        // A final save persists anything marked since the last tick.
        Save();
    }

    /// <summary>
    /// Start and End are inclusive sequence bounds. FirstTicks and LastTicks span the record
    /// timestamps seen, and TouchedTicks is the clock time of the last Mark, used for pruning and
    /// eviction.
    /// </summary>
    private struct Range
    {
        public long Start;
        public long End;
        public long FirstTicks;
        public long LastTicks;
        public long TouchedTicks;
    }
}
