using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;

namespace TalroTix.Clustering.Replication;

/// <summary>
/// One decoded trace record: when it happened, what happened, the event key, its partition and sequence, the peer involved,
/// an auxiliary value and the trace file it was read from.
/// </summary>
public sealed record TraceEvent(
    DateTime Utc,
    TraceKind Kind,
    ulong Key,
    int Partition,
    long Sequence,
    string Peer,
    long Aux,
    string File);

/// <summary>
/// The replication trace: a record of what each node did with each replication event.
///
/// <para>It records only metadata — a key (a hash), the partition, a sequence, which peer and an auxiliary value — as fixed-size
/// records in rolling files under its directory. Each file rolls over at a fixed size, and when all files together exceed the
/// configured total the oldest files are deleted. Queries scan the files on demand.</para>
/// </summary>
public static class ReplicationTrace
{
    /// <summary>
    /// A fixed-size record, so the file is seekable and the oldest records are deleted as whole records.
    /// [0..7]=UTC ticks [8..15]=key [16..23]=sequence [24..27]=aux [28..29]=partition [30]=kind [31]=peer index into peers.txt.
    /// </summary>
    private const int RecordSize = 32;

    /// <summary>
    /// The size at which the current trace file is closed and a new one opened.
    /// </summary>
    private const long FileBytes = 64L * 1024 * 1024;

    /// <summary>
    /// The most queued-entry correlations kept in memory; beyond it new ones are not recorded.
    /// </summary>
    private const int MaxQueuedKeys = 200_000;

    private const int MaxPeers = 255;
    private static volatile Sink? _sink;

    private static readonly ConcurrentDictionary<(string, long), ulong> Queued = new();

    /// <summary>Whether tracing is on.</summary>
    public static bool Enabled => _sink != null;

    /// <summary>This node's id.</summary>
    public static string? Node { get; private set; }

    /// <summary>The directory being written.</summary>
    public static string? Directory => _sink?.Dir;

    public static void Start(string dir, string node, int maxMegabytes)
    {
        // Restarting first closes any current sink and clears queued correlations.
        Stop();
        try
        {
            // The total is at least 8 MB, but a single file can grow to 64 MB before it rolls, so
            // actual disk use can exceed the limit.
            var sink = new Sink(dir, Math.Max(8, maxMegabytes) * 1024L * 1024L);
            Node = node;
            _sink = sink;
            Add(TraceKind.Started, 0, aux: System.Environment.ProcessId);
            Serilog.Log.Information("ReplicationTrace: writing to '{Dir}' (up to {Mb} MB). Read it with GET /cluster/trace on the ops port.", dir, maxMegabytes);
        }
        catch (Exception ex)
        {
            _sink = null;
            Serilog.Log.Warning(ex, "ReplicationTrace: could not start in '{Dir}'; the trace stays off.", dir);
        }
    }

    public static void Stop()
    {
        var sink = _sink;
        // The sink is detached before disposal so new Add calls return at once instead of writing
        // to a closed file.
        _sink = null;
        Queued.Clear();
        try { sink?.Dispose(); } catch { }
    }

    /// <summary>
    /// A stable per-event key: a hash of the topic and of the payload up to its second '|' separator (or its first 32 bytes
    /// when it has fewer than two).
    /// </summary>
    public static ulong KeyOf(string topic, byte[] payload)
    {
        payload ??= [];
        var end = Math.Min(payload.Length, 32);
        var separators = 0;
        for (var i = 0; i < payload.Length; i++)
        {
            if (payload[i] != (byte)'|')
            {
                continue;
            }
            // A second '|' cuts the identity there even past byte 32; with fewer than two
            // separators the first 32 bytes (or the whole payload, if shorter) are hashed.
            if (++separators == 2)
            {
                end = i;
                break;
            }
        }
        return Fnv(topic, payload.AsSpan(0, end));
    }

    /// <summary>A key for an already-parsed cluster operation identity.</summary>
    public static ulong KeyOfIdentity(string topic, string? identity) =>
        Fnv(topic, Encoding.UTF8.GetBytes(identity ?? string.Empty));

    private static ulong Fnv(string topic, ReadOnlySpan<byte> identity)
    {
        ulong h = 14695981039346656037;
        // The topic bytes and the identity bytes are hashed in sequence, so a topic of "ab" with
        // identity "c" and a topic "a" with identity "bc" would collide without a separator.
        foreach (var b in Encoding.UTF8.GetBytes(topic ?? string.Empty)) h = (h ^ b) * 1099511628211;
        // Folding one zero byte between topic and identity keeps the boundary part of the hash.
        h = (h ^ 0) * 1099511628211;
        foreach (var b in identity) h = (h ^ b) * 1099511628211;
        return h;
    }

    /// <summary>Record one trace event. No-ops when tracing is off.</summary>
    public static void Add(TraceKind kind, ulong key, int partition = -1, long sequence = 0, string? peer = null, long aux = 0)
    {
        var sink = _sink;
        if (sink == null)
        {
            return;
        }

        try
        {
            // Trace failures are logged at debug level and never reach the caller.
            sink.Write(kind, key, partition, sequence, peer, aux);
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "ReplicationTrace: write failed");
        }
    }

    /// <summary>
    /// Remember which key a peer's queue is holding, keyed by that queue's own sequence, so the key can be recovered later.
    /// </summary>
    public static void NoteQueued(string peer, long queueSequence, ulong key)
    {
        // The count is checked without a lock, so concurrent callers can slightly overshoot the
        // cap.
        if (_sink != null && Queued.Count < MaxQueuedKeys)
        {
            Queued[(peer, queueSequence)] = key;
        }
    }

    public static bool TakeQueued(string peer, long queueSequence, out ulong key) => Queued.TryRemove((peer, queueSequence), out key);

    /// <summary>Packs a queue sequence and whether it is a replay into one auxiliary value.</summary>
    public static long QueueAux(long queueSequence, bool replay) => queueSequence * 2 + (replay ? 1 : 0);

    /// <summary>Every record about one event, on any node.</summary>
    public static IReadOnlyList<TraceEvent> ByKey(ulong key, int limit = 400) => Read(e => e.Key == key, limit);

    /// <summary>
    /// Every record about the events seen at one partition and sequence.
    /// </summary>
    public static IReadOnlyList<TraceEvent> ByRecord(int partition, long sequence, int limit = 400)
    {
        // Only the first 50 matches, ordered by time, are used to collect keys, and records with
        // key 0 are skipped so untracked events do not pull in every unkeyed record.
        var keys = Read(e => e.Partition == partition && e.Sequence == sequence && e.Key != 0, limit: 50).Select(e => e.Key).ToHashSet();
        return keys.Count == 0 ? [] : Read(e => keys.Contains(e.Key), limit);
    }

    private static IReadOnlyList<TraceEvent> Read(Func<TraceEvent, bool> match, int limit)
    {
        var sink = _sink;
        return sink == null ? [] : sink.Read(match, limit);
    }

    private sealed class Sink : IDisposable
    {
        /// <summary>How much disk all trace files together may use before the oldest are deleted.</summary>
        private readonly long _maxTotal;

        private readonly string _peersFile;
        private FileStream? _file;
        private int _fileNumber;

        private long _fileLength;

        public string Dir { get; }

        private readonly object _lock = new();
        private readonly Dictionary<string, byte> _peers = new(StringComparer.Ordinal);
        private readonly byte[] _buffer = new byte[RecordSize];

        public Sink(string dir, long maxTotal)
        {
            Dir = dir;
            _maxTotal = maxTotal;
            System.IO.Directory.CreateDirectory(dir);
            _peersFile = System.IO.Path.Combine(dir, "peers.txt");
            foreach (var line in SafeLines(_peersFile))
            {
                var parts = line.Split('\t');
                // Index 0 is reserved for no peer and is never loaded from the file.
                if (parts.Length == 2 && byte.TryParse(parts[0], out var index) && index > 0)
                {
                    _peers[parts[1]] = index;
                }
            }

            // Numbering resumes after the highest existing file, so a restart never overwrites old
            // records; OpenNext then creates a new file.
            _fileNumber = Files(dir).Select(FileNumber).DefaultIfEmpty(0).Max();
            OpenNext();
        }

        public void Write(TraceKind kind, ulong key, int partition, long sequence, string? peer, long aux)
        {
            lock (_lock)
            {
                if (_file == null)
                {
                    return;
                }

                if (_fileLength >= FileBytes)
                {
                    OpenNext();
                }

                var s = _buffer.AsSpan();
                BinaryPrimitives.WriteInt64LittleEndian(s[0..8], DateTime.UtcNow.Ticks);
                BinaryPrimitives.WriteUInt64LittleEndian(s[8..16], key);
                BinaryPrimitives.WriteInt64LittleEndian(s[16..24], sequence);
                // Aux has only four bytes on disk, so values outside the int range are stored
                // saturated, not wrapped.
                BinaryPrimitives.WriteInt32LittleEndian(s[24..28], (int)Math.Clamp(aux, int.MinValue, int.MaxValue));
                // Partition has two bytes; the default of -1 survives, and larger values saturate
                // at 32767.
                BinaryPrimitives.WriteInt16LittleEndian(s[28..30], (short)Math.Clamp(partition, short.MinValue, short.MaxValue));
                s[30] = (byte)kind;
                s[31] = PeerIndex(peer);
                _file.Write(_buffer, 0, RecordSize);
                _fileLength += RecordSize;
            }
        }

        public IReadOnlyList<TraceEvent> Read(Func<TraceEvent, bool> match, int limit)
        {
            Dictionary<byte, string> peers;
            lock (_lock)
            {
                // The index-to-name map is copied under the lock so that decoding does not hold
                // the lock the writer needs.
                peers = [];
                foreach (var pair in _peers)
                {
                    peers[pair.Value] = pair.Key;
                }
            }

            var found = new List<TraceEvent>();
            var buffer = new byte[RecordSize * 4096];

            foreach (var file in Files(Dir).OrderBy(FileNumber))
            {
                try
                {
                    // Read-only and shared: the live writer keeps the file open, and a trim may delete a file mid-read.
                    using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

                    var name = System.IO.Path.GetFileName(file);
                    var filled = 0;
                    var read = 0;
                    while ((read = stream.Read(buffer, filled, buffer.Length - filled)) > 0)
                    {
                        filled += read;
                        // Only whole 32-byte records are decoded; a partial tail, such as one
                        // still being written, is carried to the front of the buffer and completed
                        // by the next read.
                        var whole = filled / RecordSize * RecordSize;
                        for (var at = 0; at < whole; at += RecordSize)
                        {
                            var e = Decode(buffer.AsSpan(at, RecordSize), peers, name);
                            if (match(e))
                            {
                                found.Add(e);
                            }
                        }

                        filled -= whole;
                        if (filled > 0)
                        {
                            Buffer.BlockCopy(buffer, whole, buffer, 0, filled);
                        }
                    }
                }
                catch (IOException) { }
            }

            // Results are sorted by time before the limit is applied, so the limit keeps the
            // oldest matches across all files.
            found.Sort((a, b) => a.Utc.CompareTo(b.Utc));
            return found.Count <= limit ? found : found.GetRange(0, limit);
        }

        private static TraceEvent Decode(ReadOnlySpan<byte> s, Dictionary<byte, string> peers, string file)
        {
            var ticks = BinaryPrimitives.ReadInt64LittleEndian(s[0..8]);
            var key = BinaryPrimitives.ReadUInt64LittleEndian(s[8..16]);
            var sequence = BinaryPrimitives.ReadInt64LittleEndian(s[16..24]);
            var aux = BinaryPrimitives.ReadInt32LittleEndian(s[24..28]);
            var partition = BinaryPrimitives.ReadInt16LittleEndian(s[28..30]);
            var peer = s[31];
            return new TraceEvent(
                new DateTime(ticks, DateTimeKind.Utc),
                (TraceKind)s[30],
                key,
                partition,
                sequence,
                peer != 0 && peers.TryGetValue(peer, out var name) ? name : null,
                aux,
                file);
        }

        private byte PeerIndex(string? peer)
        {
            if (string.IsNullOrEmpty(peer))
            {
                return 0;
            }

            if (_peers.TryGetValue(peer, out var existing))
            {
                return existing;
            }

            // Index 0 means no peer, so at most 255 peers get an index; later peers are recorded
            // as 0 and read back as null.
            if (_peers.Count >= MaxPeers)
            {
                return 0;
            }

            var index = (byte)(_peers.Count + 1);
            _peers[peer] = index;
            // The peer list is appended on first use so indexes written into records can be
            // decoded after a restart.
            File.AppendAllText(_peersFile, $"{index}\t{peer}\n");
            return index;
        }

        private void OpenNext()
        {
            _file?.Dispose();
            _file = null;
            _fileNumber++;
            var path = System.IO.Path.Combine(Dir, $"trace-{_fileNumber:D6}.bin");
            // CreateNew fails if the name exists. The one-byte buffer sends each record to the
            // file as soon as it is written, where concurrent readers can see it.
            _file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, bufferSize: 1, FileOptions.None);
            _fileLength = 0;
            Trim();
        }

        private void Trim()
        {
            var files = Files(Dir).OrderBy(FileNumber).Select(f => new FileInfo(f)).ToList();
            var total = files.Sum(f => f.Length);
            // The newest file, the one just opened, is never deleted, even if the total still
            // exceeds the limit.
            for (var i = 0; i < files.Count - 1 && total > _maxTotal; i++)
            {
                var file = files[i];
                // The length is subtracted before the delete, so a file that fails to delete still
                // counts as freed and trimming stops earlier.
                try { total -= file.Length; file.Delete(); } catch (IOException) { }
            }
        }

        private static IEnumerable<string> Files(string dir) => System.IO.Directory.Exists(dir) ? System.IO.Directory.EnumerateFiles(dir, "trace-*.bin") : [];

        private static int FileNumber(string path) => int.TryParse(System.IO.Path.GetFileNameWithoutExtension(path)["trace-".Length..], out var n) ? n : 0;

        private static IEnumerable<string> SafeLines(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllLines(path) : [];
            }
            catch (IOException) { return []; }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _file?.Dispose();
                _file = null;
            }
        }
    }
}
