using System.Text.Json;
using Serilog;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Keeps the latest value of every KEEP topic this broker publishes, so such
/// a value survives a restart.
/// </summary>
/// <remarks>
/// Values are recorded as they arrive, written to disk debounced, and loaded
/// once at start.
/// </remarks>
public sealed class KeepStore : IDisposable
{
    /// <summary>
    /// What is on disk: versioned, so a later format change is something an
    /// operator can read.
    /// </summary>
    private sealed class FileModel
    {
        /// <summary>
        /// The version is written to disk, but Load reads entries whatever version the file holds.
        /// </summary>
        public int Version { get; set; } = 1;
        public List<FileEntry> Entries { get; set; } = new();
    }

    private sealed class FileEntry
    {
        public string? Topic { get; set; }
        public string? Payload { get; set; }
        public long Stamp { get; set; }
    }

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly string _path;
    private readonly TimeSpan _flushEvery;
    private readonly int _maxPayloadBytes;
    private readonly int _maxEntries;
    private readonly object _gate = new();
    private readonly Dictionary<string, (byte[] Payload, long Stamp)> _entries = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _cts = new();
    private bool _dirty;
    private bool _warnedTooLarge;
    private bool _warnedTooMany;
    private Task? _task;

    public KeepStore(string path, TimeSpan? flushEvery = null, int maxPayloadBytes = 1024 * 1024, int maxEntries = 100_000)
    {
        _path = path;
        _flushEvery = flushEvery ?? TimeSpan.FromSeconds(2);
        _maxPayloadBytes = maxPayloadBytes;
        _maxEntries = maxEntries;
    }

    /// <summary>
    /// How many topics are kept right now.
    /// </summary>
    public int Count
    {
        get { lock (_gate) return _entries.Count; }
    }

    /// <summary>
    /// The latest value of every kept topic, as it stood on disk.  An
    /// unreadable file is set aside rather than reused as an empty store: it
    /// is the only copy there is, and a broker that came up saying nothing was
    /// kept would overwrite it with the next handful of topics.
    /// </summary>
    public IReadOnlyList<(string Topic, byte[] Payload, long Stamp)> Load()
    {
        if (!File.Exists(_path))
            return Array.Empty<(string, byte[], long)>();
        try
        {
            // A file that deserializes to null loads as an empty store without being set aside.
            var model = JsonSerializer.Deserialize<FileModel>(File.ReadAllBytes(_path), Json);
            lock (_gate)
            {
                _entries.Clear();
                // Entries without a topic or payload are skipped; a duplicate topic keeps the last
                // one in the file.
                foreach (var entry in model?.Entries ?? new List<FileEntry>())
                    if (!string.IsNullOrEmpty(entry.Topic) && entry.Payload is not null)
                        _entries[entry.Topic] = (Convert.FromBase64String(entry.Payload), entry.Stamp);
                return _entries.Select(kv => (kv.Key, kv.Value.Payload, kv.Value.Stamp)).ToList();
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException or IOException)
        {
            // A second-resolution timestamp, so two failures in the same second replace the
            // earlier aside copy.
            var aside = _path + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            Log.Warning(ex, "The KEEP store {Path} could not be read; it was moved to {Aside} and this node starts without kept values.", _path, aside);
            try { File.Move(_path, aside, overwrite: true); } catch { }
            lock (_gate) _entries.Clear();
            return Array.Empty<(string, byte[], long)>();
        }
    }

    /// <summary>
    /// Everything kept, for writing into a snapshot.
    /// </summary>
    public IReadOnlyList<(string Topic, byte[] Payload, long Stamp)> Snapshot()
    {
        lock (_gate)
            return _entries.Select(kv => (kv.Key, kv.Value.Payload, kv.Value.Stamp)).ToList();
    }

    /// <summary>
    /// Records a published value.  Only the latest value per topic is kept,
    /// which is what KEEP is.  A value too large for the store, or a new topic
    /// beyond the entry cap, is refused here and not saved.
    /// </summary>
    public void Record(string topic, byte[] payload, long stamp)
    {
        if (string.IsNullOrEmpty(topic))
            return;
        lock (_gate)
        {
            if (payload.Length > _maxPayloadBytes)
            {
                if (!_warnedTooLarge)
                {
                    _warnedTooLarge = true;
                    Log.Warning("A KEEP value of {Bytes} bytes on '{Topic}' is over the {Max}-byte limit of the KEEP store and is not saved: it is lost if this node restarts.", payload.Length, topic, _maxPayloadBytes);
                }
                // A newer value that cannot be kept must not leave an older
                // one behind to come back on restart as if it were still true.
                if (_entries.Remove(topic)) _dirty = true;
                return;
            }
            // Replacing an existing topic is always allowed at the cap; only a new topic is
            // refused.
            if (!_entries.ContainsKey(topic) && _entries.Count >= _maxEntries)
            {
                if (!_warnedTooMany)
                {
                    _warnedTooMany = true;
                    Log.Warning("The KEEP store holds {Max} topics, its limit; new topics are not saved and are lost if this node restarts.", _maxEntries);
                }
                return;
            }
            // The array is stored as passed, not copied, so the caller must not change it
            // afterwards.
            _entries[topic] = (payload, stamp);
            _dirty = true;
        }
    }

    /// <summary>
    /// A topic the broker no longer keeps a value for; it is dropped from the
    /// store and from the next write to disk.
    /// </summary>
    public void Forget(string topic)
    {
        lock (_gate)
            if (_entries.Remove(topic))
                _dirty = true;
    }

    /// <summary>
    /// Writes the store now, if anything changed since the last write.
    /// </summary>
    public void FlushNow()
    {
        FileModel model;
        lock (_gate)
        {
            // Clearing dirty inside the lock lets a Record that arrives during the disk write mark
            // the store dirty again.
            if (!_dirty) return;
            model = new FileModel
            {
                Entries = _entries.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                                  .Select(kv => new FileEntry { Topic = kv.Key, Payload = Convert.ToBase64String(kv.Value.Payload), Stamp = kv.Value.Stamp })
                                  .ToList()
            };
            _dirty = false;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var tmp = _path + ".tmp";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(model, Json));
            // Written to a temporary file and then moved over, so a crash mid-write leaves the
            // previous file whole.
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            // The model taken before the failure is dropped; setting dirty again makes the next
            // flush write the current entries.
            lock (_gate) _dirty = true;
            Log.Warning(ex, "The KEEP store could not be written to {Path}; will try again.", _path);
        }
    }

    public void Start()
    {
        _task ??= Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            // The wait comes first, so the loop never writes before the first interval has passed.
            try { await Task.Delay(_flushEvery, _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            FlushNow();
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _task?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        // A final flush after the loop has stopped, so changes since the last tick are not lost on
        // dispose.
        FlushNow();
        _cts.Dispose();
    }
}
