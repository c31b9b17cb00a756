/*
 * Tracks whether each Raft peer recently failed to reply: callers fetch a Peer through For, stamp
 * Missed or Replied with Stopwatch timestamps, and read IsSuspect, which holds only while the
 * latest miss is no older than the latest reply and younger than SuspectWindow.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Threading;

namespace TalroTix.Clustering.Raft.Transport
{
    /// <summary>
    /// Per-peer reachability state, keyed by the peer's endpoint as written.
    /// </summary>
    internal sealed class RaftPeerHealth
    {
        internal static readonly TimeSpan SuspectWindow = TimeSpan.FromSeconds(5);

        private readonly ConcurrentDictionary<string, Peer> _peers = new(StringComparer.Ordinal);

        internal Peer For(EndPoint endpoint)
        {
            // A null endpoint maps to the empty-string key, so every null endpoint shares one
            // Peer.
            return _peers.GetOrAdd(endpoint?.ToString() ?? string.Empty, _ => new Peer());
        }

        internal sealed class Peer
        {
            private long _missedAt;
            private long _repliedAt;

            internal void Missed()
            {
                Interlocked.Exchange(ref _missedAt, Stopwatch.GetTimestamp());
            }

            internal void Replied()
            {
                Interlocked.Exchange(ref _repliedAt, Stopwatch.GetTimestamp());
            }

            internal bool IsSuspect
            {
                get
                {
                    long missed = Interlocked.Read(ref _missedAt);
                    // Zero means no miss was ever recorded; a reply stamped after the miss clears
                    // suspicion.
                    if (missed == 0 || missed < Interlocked.Read(ref _repliedAt))
                    {
                        return false;
                    }
                    return Stopwatch.GetElapsedTime(missed) < SuspectWindow;
                }
            }
        }
    }
}
