using System.Collections.Concurrent;
using TalroTix.Station;

namespace TalroTix.Routes;

/// <summary>
/// The database connections that model data is stored through (StoreFromModelAsync), by route name.
/// Data that a connection fails to take is kept in a bounded cache and sent again after the next
/// successful send; after a failure the connection is left alone for a backoff that doubles up to
/// one minute, and data sent meanwhile is cached.
/// </summary>
public class ConnectionManager
{
    private const int MaxCachedItems = 1000;
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(1);

    private readonly ConcurrentDictionary<string, Entry> _connections = new(StringComparer.OrdinalIgnoreCase);

    private sealed class Entry
    {
        public readonly IConnectionHandler Handler;
        public readonly ConcurrentQueue<object> Cache = new();
        public readonly SemaphoreSlim Gate = new(1, 1);
        public bool IsConnected = true;
        public long TotalFailures;
        public int ConsecutiveFailures;
        public int SuccessfulRecoveries;
        public TimeSpan TotalRecoveryTime;
        public TimeSpan CurrentBackoff;
        public DateTime? FirstFailureUtc;
        public DateTime RetryAfterUtc;
        public DateTime? LastSuccessfulConnection;
        public DateTime? LastHealthCheck;

        public Entry(IConnectionHandler handler) => Handler = handler;
    }

    public void RegisterConnection(string name, IConnectionHandler handler)
    {
        if (string.IsNullOrEmpty(name) || handler == null)
            return;
        _connections[name] = new Entry(handler);
    }

    public void UnregisterConnection(string name)
    {
        if (string.IsNullOrEmpty(name) || !_connections.TryRemove(name, out var entry))
            return;
        try { entry.Handler.DisconnectAsync().Wait(TimeSpan.FromSeconds(5)); }
        catch { }
    }

    /// <summary>
    /// Sends <paramref name="data"/> through the named connection. False when there is no such
    /// connection, or when the data was cached because the connection failed or is backing off.
    /// </summary>
    public async Task<bool> SendData(string name, object data)
    {
        if (string.IsNullOrEmpty(name) || !_connections.TryGetValue(name, out var entry))
            return false;

        await entry.Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (entry.ConsecutiveFailures > 0 && DateTime.UtcNow < entry.RetryAfterUtc)
            {
                Cache(entry, data);
                return false;
            }

            if (!await TrySendAsync(name, entry, data).ConfigureAwait(false))
            {
                Cache(entry, data);
                return false;
            }

            // The connection took new data, so cached data is sent now; what it still refuses is
            // refused for itself, not for the connection, and is dropped.
            while (entry.Cache.TryDequeue(out var cached))
            {
                if (!await TrySendAsync(name, entry, cached).ConfigureAwait(false))
                {
                    _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "ConnectionManager", "SendData",
                        $"Connection '{name}' refused cached data again; it is dropped.");
                    entry.ConsecutiveFailures = 0;
                    entry.IsConnected = true;
                }
            }
            return true;
        }
        finally
        {
            entry.Gate.Release();
        }
    }

    private static async Task<bool> TrySendAsync(string name, Entry entry, object data)
    {
        var now = DateTime.UtcNow;
        entry.LastHealthCheck = now;
        bool sent;
        string? error = null;
        try
        {
            sent = await entry.Handler.SendDataAsync(data).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            sent = false;
            error = ex.Message;
        }

        if (sent)
        {
            if (entry.ConsecutiveFailures > 0)
            {
                entry.SuccessfulRecoveries++;
                if (entry.FirstFailureUtc.HasValue)
                    entry.TotalRecoveryTime += now - entry.FirstFailureUtc.Value;
            }
            entry.IsConnected = true;
            entry.ConsecutiveFailures = 0;
            entry.FirstFailureUtc = null;
            entry.CurrentBackoff = TimeSpan.Zero;
            entry.LastSuccessfulConnection = now;
            return true;
        }

        entry.IsConnected = false;
        entry.TotalFailures++;
        entry.ConsecutiveFailures++;
        entry.FirstFailureUtc ??= now;
        var backoff = TimeSpan.FromSeconds(Math.Pow(2, Math.Min(entry.ConsecutiveFailures - 1, 6)));
        entry.CurrentBackoff = backoff < MaxBackoff ? backoff : MaxBackoff;
        entry.RetryAfterUtc = now + entry.CurrentBackoff;
        _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "ConnectionManager", "SendData",
            $"Connection '{name}' did not take the data{(error == null ? "" : ": " + error)}; it is cached and sent again after {entry.CurrentBackoff.TotalSeconds:0} s.");
        return false;
    }

    private static void Cache(Entry entry, object data)
    {
        entry.Cache.Enqueue(data);
        // The oldest data is dropped when the cache is full.
        while (entry.Cache.Count > MaxCachedItems && entry.Cache.TryDequeue(out _)) { }
    }

    /// <summary>The state of every registered connection, by route name.</summary>
    public Dictionary<string, object> GetConnectionStatus()
    {
        var status = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, entry) in _connections)
        {
            status[name] = new ConnectionStatus
            {
                IsConnected = entry.IsConnected,
                CacheSize = entry.Cache.Count,
                TotalFailures = entry.TotalFailures,
                ConsecutiveFailures = entry.ConsecutiveFailures,
                SuccessfulRecoveries = entry.SuccessfulRecoveries,
                AverageRecoveryTime = entry.SuccessfulRecoveries == 0 ? TimeSpan.Zero : entry.TotalRecoveryTime / entry.SuccessfulRecoveries,
                CurrentBackoff = entry.CurrentBackoff,
                LastSuccessfulConnection = entry.LastSuccessfulConnection,
                LastHealthCheck = entry.LastHealthCheck,
            };
        }
        return status;
    }

    /// <summary>One connection's entry in <see cref="GetConnectionStatus"/>.</summary>
    public sealed class ConnectionStatus
    {
        public bool IsConnected { get; init; }
        public int CacheSize { get; init; }
        public long TotalFailures { get; init; }
        public int ConsecutiveFailures { get; init; }
        public int SuccessfulRecoveries { get; init; }
        public TimeSpan AverageRecoveryTime { get; init; }
        public TimeSpan CurrentBackoff { get; init; }
        public DateTime? LastSuccessfulConnection { get; init; }
        public DateTime? LastHealthCheck { get; init; }
    }
}
