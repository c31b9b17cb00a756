/*
 * Counts in-flight discovery work under one lock, admitting a caller while the broker total is
 * below 4 and that user's count is below 2. A null user shares the empty-string slot. Each
 * admission returns a Lease whose Dispose gives the slot back once.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TalroTix.Routes.Discovery;

/// <summary>
/// Admission cap on concurrent discovery work, for the whole broker and per user.
/// </summary>
internal static class DiscoveryLimiter
{
    internal const int MaxPerBroker = 4;
    internal const int MaxPerUser = 2;
    private static readonly object Gate = new();
    private static readonly Dictionary<string, int> PerUser = new(StringComparer.Ordinal);
    private static int _total;

    /// <summary>A lease while under every cap; disposing releases it. Null at capacity.</summary>
    public static IDisposable? TryEnter(string? user)
    {
        var key = user ?? string.Empty;
        lock (Gate)
        {
            PerUser.TryGetValue(key, out var mine);
            // Both caps are tested before either counter moves, so a refused call changes nothing;
            // with 3 in flight and this user at 2, it returns null.
            if (_total >= MaxPerBroker || mine >= MaxPerUser) return null;
            _total++;
            PerUser[key] = mine + 1;
        }
        return new Lease(key);
    }

    internal static int InFlight { get { lock (Gate) return _total; } }

    private static void Exit(string key)
    {
        lock (Gate)
        {
            _total--;
            // An entry that would fall to zero is removed, so the dictionary holds only users with
            // work in flight.
            if (PerUser.TryGetValue(key, out var mine) && mine > 1) PerUser[key] = mine - 1;
            else PerUser.Remove(key);
        }
    }

    private sealed class Lease : IDisposable
    {
        private readonly string _key;
        private int _released;

        public Lease(string key) { _key = key; }

        public void Dispose()
        {
            // Interlocked.Exchange turns a repeated or concurrent Dispose into a no-op, so the
            // counters are never decremented twice for one lease.
            if (Interlocked.Exchange(ref _released, 1) == 0) Exit(_key);
        }
    }
}
