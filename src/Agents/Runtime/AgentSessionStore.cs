using System.Text;
using System.Text.Json;
using Serilog;

namespace TalroTix.Agents.Runtime;

/// <summary>
/// The working memory an agent builds up across turns of one assistant session, kept in the broker's memory and,
/// unless it is a fresh session, written through to disk so it survives a drain and a restart.
/// </summary>
/// <remarks>
/// <para>
/// This is one store for every agent rather than one per agent: a runtime hosts a single agent driven by a single
/// assistant pane, but the broker hosts many runtimes, and what the pane keeps is a reference to the broker's copy
/// rather than to one runtime's private one. A runtime that was restarted while the pane was open asks for its
/// memory back under the same principal and session ID and gets it; the pane keeps these IDs between turns
/// precisely so that the runtime has persisted context to come back to.
/// </para>
/// <para>
/// <b>Isolation.</b> Memory is keyed by both the agent and the principal, so a session ID is meaningful only to
/// the user who created it and to that one agent. A caller that supplies another user's session ID finds nothing:
/// the caller flow does not authenticate, so a session ID is the only capability that flow has.
/// </para>
/// <para>
/// <b>Persistence.</b> A fresh session leaves no file at all. That is what the pane's <i>start fresh</i> and
/// <i>clear</i> mean by a fresh ID: discard what is in there, start from nothing. Only a caller that keeps a
/// session ID of its own keeps working memory across a restart.
/// </para>
/// </remarks>
public sealed class AgentSessionStore
{
    /// <summary>The process-wide store. One broker hosts every agent, so one store serves them all.</summary>
    public static AgentSessionStore Shared { get; } = new();

    private readonly object _gate = new();
    /// <summary>
    /// Outer key is the agent, inner key is principal plus session ID, so the same session ID under
    /// another user or agent is a different entry.
    /// </summary>
    private readonly Dictionary<string, Dictionary<SessionKey, Entry>> _byAgent = new(StringComparer.Ordinal);
    /// <summary>
    /// A logical counter that orders use for eviction; unlike the wall clock it never ties or moves
    /// backwards.
    /// </summary>
    private long _clock;

    // The shared store loads its file at most once so that two agents starting together cannot each read a file
    // that is being written, and cannot each discover that the other has not registered yet.
    private readonly object _loadGate = new();
    /// <summary>
    /// Read under _gate by IsLoaded but set only inside _loadGate, so loading happens once while
    /// readers need only the cheaper lock.
    /// </summary>
    private bool _sharedLoaded;

    /// <summary>
    /// Creates a store. Tests use their own so that they neither read nor write the file an operator keeps.
    /// </summary>
    /// <param name="maxSessionsPerAgent">
    /// The oldest sessions are discarded past this many per agent. Without such a cap every session ID a caller
    /// ever mints would stay with us, which is an easy way for a bug that re-mints an ID per message to fill memory.
    /// </param>
    /// <param name="maxSerializedBytes">
    /// The most a session's memory may serialise to. A runtime is meant to compact its own history and keep its model
    /// context small, so a session over this is a symptom, and keeping it would only make the next turn fail for
    /// being too large. It is discarded rather than stored: quietly keeping the oldest part is the behaviour that
    /// surprised operators, and dropping the session makes them start again with full context instead.
    /// </param>
    public AgentSessionStore(int maxSessionsPerAgent = 256, int maxSerializedBytes = 256 * 1024)
    {
        _maxSessionsPerAgent = maxSessionsPerAgent;
        _maxSerializedBytes = maxSerializedBytes;
    }

    private readonly int _maxSessionsPerAgent;
    private readonly int _maxSerializedBytes;

    /// <summary>How many sessions an agent is holding, for the dispatcher's status and for tests.</summary>
    public int Count(string agent)
    {
        lock (_gate)
        {
            return _byAgent.TryGetValue(agent, out var sessions) ? sessions.Count : 0;
        }
    }

    /// <summary>Returns the memory a session last stored, as a clone the caller may use freely.</summary>
    public bool TryGet(string agent, string principal, string sessionId, out JsonElement state)
    {
        lock (_gate)
        {
            if (_byAgent.TryGetValue(agent, out var sessions)
                && sessions.TryGetValue(new SessionKey(principal, sessionId), out var entry))
            {
                // A read counts as use, so a session that is only read is protected from eviction
                // just like one that is written.
                entry.LastUsed = ++_clock;
                entry.LastUsedUtc = DateTime.UtcNow;
                // Handed out without cloning; the stored element was already cloned on Put or
                // Load, so it does not depend on any caller's document.
                state = entry.State;
                return true;
            }
        }

        state = default;
        return false;
    }

    /// <summary>
    /// Stores a session's memory.
    /// </summary>
    /// <returns>
    /// <c>false</c> when the memory is over the size cap and was discarded instead of stored, which is the signal a
    /// runtime uses for its <c>session_state_too_large</c> event and for failing the task rather than returning a
    /// context it never saved.
    /// </returns>
    public bool Put(string agent, string principal, string sessionId, JsonElement state, Func<bool>? isCurrent = null)
    {
        // Measured in UTF-8 bytes of the raw JSON, not characters, so non-ASCII text counts toward
        // the cap at its encoded size.
        var serializedBytes = Encoding.UTF8.GetByteCount(state.GetRawText());
        if (serializedBytes > _maxSerializedBytes)
        {
            Log.Warning(
                "Agent {Agent} session {SessionId} is {Size} bytes, over the {Limit}-byte cap; " +
                "its working memory was not kept",
                agent, sessionId, serializedBytes, _maxSerializedBytes);

            // An oversized put also removes the previous copy, so the next TryGet finds nothing
            // rather than older memory that no longer matches.
            Clear(agent, principal, sessionId);
            return false;
        }

        // Cloned before taking the lock, so the copy is detached from the caller's JsonDocument
        // and the lock is held only for the dictionary update.
        var stored = state.Clone();
        lock (_gate)
        {
            // Checked inside the lock, so no other put can slip in between the check and the
            // write; when it returns false nothing is stored.
            if (isCurrent is not null && !isCurrent())
            {
                return false;
            }

            PutLocked(agent, new SessionKey(principal, sessionId), stored, DateTime.UtcNow);
            return true;
        }
    }

    /// <summary>Forgets one session.</summary>
    public void Clear(string agent, string principal, string sessionId)
    {
        lock (_gate)
        {
            if (_byAgent.TryGetValue(agent, out var sessions))
            {
                sessions.Remove(new SessionKey(principal, sessionId));
            }
        }
    }

    /// <summary>Forgets every session an agent is holding, for the test harness resetting between runs.</summary>
    public void ClearAgent(string agent)
    {
        lock (_gate)
        {
            _byAgent.Remove(agent);
        }
    }

    /// <summary>Whether the memory file has been read into this store, so a shutdown can skip an empty store.</summary>
    public bool IsLoaded
    {
        get
        {
            lock (_gate)
            {
                return _sharedLoaded;
            }
        }
    }

    /// <summary>Writes the store only if it has been loaded, which on shutdown means only when it holds anything.</summary>
    public bool FlushIfLoaded(string path) => IsLoaded && Flush(path);

    /// <summary>Writes every held session to disk as newline-delimited JSON.</summary>
    public bool Flush(string path)
    {
        var records = new List<AgentMemoryRecord>();
        lock (_gate)
        {
            // Records are gathered under the lock and written after it is released, so disk I/O
            // never blocks TryGet or Put.
            foreach (var (agent, sessions) in _byAgent)
            {
                foreach (var (key, entry) in sessions)
                {
                    records.Add(new AgentMemoryRecord
                    {
                        Agent = agent,
                        Principal = key.Principal,
                        SessionId = key.SessionId,
                        State = entry.State.GetRawText(),
                        LastUsedUtc = entry.LastUsedUtc,
                    });
                }
            }
        }

        return AgentMemoryFile.Write(path, records);
    }

    /// <summary>
    /// Reads a store back from disk, replacing whatever the store holds.
    /// </summary>
    /// <remarks>
    /// Anything but a missing file is logged rather than thrown: an agent that cannot recover its memory should start
    /// fresh rather than not start at all, and the records that did parse are still worth more than none.
    /// </remarks>
    public void Load(string path)
    {
        var records = AgentMemoryFile.Read(path);
        lock (_gate)
        {
            // Load replaces the store's contents; sessions held before the call are lost even if
            // the file turns out to be empty.
            _byAgent.Clear();

            // Restore in least-recently-used order, so that when the file holds more than the cap allows the
            // sessions least worth keeping are the ones that do not fit.
            var ordered = new List<AgentMemoryRecord>(records);
            // Oldest first, so each later record gets a higher _clock value and the newest records
            // are the ones that survive the per-agent cap.
            ordered.Sort((left, right) => left.LastUsedUtc.CompareTo(right.LastUsedUtc));

            foreach (var record in ordered)
            {
                // Records without any one of agent, principal or session ID are skipped, since
                // they cannot form a key.
                if (string.IsNullOrEmpty(record.Agent) || string.IsNullOrEmpty(record.Principal)
                    || string.IsNullOrEmpty(record.SessionId))
                {
                    continue;
                }

                JsonElement state;
                try
                {
                    // Disposed right away; the root is cloned first so the stored element outlives
                    // the document.
                    using var document = JsonDocument.Parse(record.State);
                    state = document.RootElement.Clone();
                }
                catch (JsonException parseException)
                {
                    Log.Warning(parseException, "Skipping unreadable working memory for agent {Agent} session {SessionId}",
                        record.Agent, record.SessionId);
                    continue;
                }

                // The timestamp from the file is kept rather than now, so a later flush writes
                // back the original last-use time.
                PutLocked(record.Agent, new SessionKey(record.Principal, record.SessionId), state, record.LastUsedUtc);
            }
        }
    }

    /// <summary>
    /// Reads the file once, however many agents ask.
    /// </summary>
    /// <remarks>
    /// Loading lazily rather than at the broker's start is what lets the store write every one of its settings from
    /// an agent's <c>appsettings</c>: a broker-level setting would be written before any agent had started, and so
    /// would always read as its default. The first agent fixes the file for the rest, which one broker's agents
    /// would share anyway, and two disagreeing about which file wins is a dispute that has no right answer to arrive
    /// at.
    /// </remarks>
    public void EnsureLoaded(string path)
    {
        lock (_loadGate)
        {
            // Checked again under _loadGate, so a second caller that waited for the first load
            // returns without reading the file again.
            if (IsLoaded)
            {
                return;
            }

            Load(path);
            lock (_gate)
            {
                // Set only after Load returns; if Load throws, the flag stays false and the next
                // caller tries again.
                _sharedLoaded = true;
            }
        }
    }

    // ---- internals -----------------------------------------------------------------------------------------------

    private void PutLocked(string agent, SessionKey key, JsonElement state, DateTime lastUsedUtc)
    {
        if (!_byAgent.TryGetValue(agent, out var sessions))
        {
            sessions = [];
            _byAgent[agent] = sessions;
        }

        if (sessions.TryGetValue(key, out var existing))
        {
            // An update in place never evicts, because the number of sessions does not change.
            existing.State = state;
            existing.LastUsed = ++_clock;
            existing.LastUsedUtc = lastUsedUtc;
            return;
        }

        // Evict until there is room, so that the new entry - and therefore the entry the pane is about to continue
        // with - is never the one discarded to make room for itself.
        while (sessions.Count >= _maxSessionsPerAgent && sessions.Count > 0)
        {
            // With a cap of zero or less the loop empties the agent's sessions and then stops, and
            // the new entry is still added.
            sessions.Remove(LeastRecentlyUsed(sessions));
        }

        sessions[key] = new Entry(state, ++_clock, lastUsedUtc);
    }

    private static SessionKey LeastRecentlyUsed(Dictionary<SessionKey, Entry> sessions)
    {
        var oldest = default(SessionKey);
        // Starts at long.MaxValue so any real clock value is smaller; every entry's clock is at
        // least 1.
        var best = long.MaxValue;
        foreach (var (key, entry) in sessions)
        {
            if (entry.LastUsed < best)
            {
                best = entry.LastUsed;
                oldest = key;
            }
        }

        return oldest;
    }

    /// <summary>
    /// A record struct gives value equality, so two keys built from the same strings find the same
    /// entry.
    /// </summary>
    private readonly record struct SessionKey(string Principal, string SessionId);

    private sealed class Entry(JsonElement state, long lastUsed, DateTime lastUsedUtc)
    {
        public JsonElement State { get; set; } = state;

        public long LastUsed { get; set; } = lastUsed;

        public DateTime LastUsedUtc { get; set; } = lastUsedUtc;
    }
}
