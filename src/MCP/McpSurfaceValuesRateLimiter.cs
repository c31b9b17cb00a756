namespace TalroTix.MCP;

/// <summary>
/// Sliding-window rate limiting for the MCP surface, keyed two ways at once: per MCP session inside a
/// rolling <see cref="Window"/>, and per MCP token summed across all of its sessions, so rotating
/// session ids does not shed the token's cap. The token key is the credential id, not the resolved
/// user name, so two tokens sharing an identity are limited independently.
/// <para>
/// Limits are configurable (<see cref="DefaultMaxCallsPerSessionWindow"/>,
/// <see cref="DefaultMaxCallsPerTokenWindow"/>); a denied call is counted nowhere, so hammering a
/// limit wastes nothing. The per-key tables are bounded: when a new token finds the token table full,
/// expired entries are dropped first and, if that frees no slot, the call is denied instead of the
/// table growing. A token already holding <see cref="MaxSessionsPerToken"/> sessions drops its expired
/// session windows or, failing that, its most idle one to make room for a new session.
/// </para>
/// </summary>
public sealed partial class McpSurfaceValuesRateLimiter
{
    /// <summary>
    /// A token's own window and its session windows live in one entry, so evicting a token also
    /// drops all of its sessions.
    /// </summary>
    private sealed class TokenWindows
    {
        public readonly Queue<DateTime> Calls = new();
        public readonly Dictionary<string, Queue<DateTime>> Sessions = new(StringComparer.Ordinal);
    }

    /// <summary>The rolling window.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Maximum MCP <c>values</c> tool calls a single MCP session may make per rolling
    /// <see cref="Window"/>. Excess calls are denied with a computed retry delay, not queued.
    /// </summary>
    public const int DefaultMaxCallsPerSessionWindow = 300;

    /// <summary>
    /// Maximum MCP <c>values</c> tool calls a single MCP token may make per rolling
    /// <see cref="Window"/>, summed across all of its sessions. This is what holds the line when
    /// clients reconnect with fresh session ids to shed their own window.
    /// </summary>
    public const int DefaultMaxCallsPerTokenWindow = 600;

    /// <summary>Back-compat alias for <see cref="DefaultMaxCallsPerSessionWindow"/>.</summary>
    public const int DefaultMaxCallsPerWindow = DefaultMaxCallsPerSessionWindow;

    /// <summary>Maximum number of distinct tokens tracked at once.</summary>
    public const int MaxTrackedKeys = 10_000;

    /// <summary>
    /// Maximum distinct sessions tracked per token. Each session window may itself hold up to the
    /// session cap of timestamps.
    /// </summary>
    public const int MaxSessionsPerToken = 64;

    /// <summary>The shared instance the MCP surface uses in production.</summary>
    public static McpSurfaceValuesRateLimiter Shared { get; } =
        new(maxCallsPerWindow: DefaultMaxCallsPerSessionWindow,
            maxCallsPerTokenWindow: DefaultMaxCallsPerTokenWindow,
            maxTrackedKeys: MaxTrackedKeys);

    private readonly TimeProvider _clock;
    private readonly int _maxSessionCalls;
    private readonly int _maxTokenCalls;
    private readonly int _maxTrackedKeys;
    private readonly object _gate = new();
    private readonly Dictionary<string, TokenWindows> _tokens = new(StringComparer.Ordinal);

    /// <summary>Creates a rate limiter.</summary>
    /// <param name="clock">Time source; <c>null</c> for <see cref="TimeProvider.System"/>.</param>
    /// <param name="maxCallsPerWindow">Maximum calls per session per window.</param>
    /// <param name="maxCallsPerTokenWindow">Maximum calls per token per window (all its sessions).</param>
    /// <param name="maxTrackedKeys">Maximum cardinality of the per-token table.</param>
    public McpSurfaceValuesRateLimiter(TimeProvider? clock = null,
        int maxCallsPerWindow = DefaultMaxCallsPerSessionWindow,
        int maxCallsPerTokenWindow = DefaultMaxCallsPerTokenWindow,
        int maxTrackedKeys = MaxTrackedKeys)
    {
        _clock = clock ?? TimeProvider.System;
        // Each limit must be positive. A zero cap would deny every call while still creating table
        // entries.
        _maxSessionCalls = maxCallsPerWindow > 0 ? maxCallsPerWindow : throw new ArgumentOutOfRangeException(nameof(maxCallsPerWindow));
        _maxTokenCalls = maxCallsPerTokenWindow > 0 ? maxCallsPerTokenWindow : throw new ArgumentOutOfRangeException(nameof(maxCallsPerTokenWindow));
        _maxTrackedKeys = maxTrackedKeys > 0 ? maxTrackedKeys : throw new ArgumentOutOfRangeException(nameof(maxTrackedKeys));
    }

    /// <summary>The rate-limit key for a credential. Missing ids share one anonymous bucket.</summary>
    public static string TokenKeyFor(string? tokenId) => string.IsNullOrEmpty(tokenId) ? "anonymous" : "token:" + tokenId;

    /// <summary>
    /// Counts one call against both windows and reports whether it is within limits. Denied calls
    /// are not counted.
    /// </summary>
    /// <param name="sessionId">The MCP session id (empty or null opts out of the per-session cap).</param>
    /// <param name="tokenId">The resolved token id (null/empty shares one anonymous bucket).</param>
    /// <param name="retryAfter">How long until the blocking window has free capacity.</param>
    public bool TryAcquire(string? sessionId, string? tokenId, out TimeSpan retryAfter)
    {
        // The time is read once so that every prune, check, retry delay and enqueued stamp in this
        // call agrees.
        var now = _clock.GetUtcNow().UtcDateTime;
        var tokenKey = TokenKeyFor(tokenId);
        lock (_gate)
        {
            if (!_tokens.TryGetValue(tokenKey, out var token))
            {
                // Only a new key can grow the table, so tokens already tracked keep working when
                // the table is full. A denial here adds no entry.
                if (_tokens.Count >= _maxTrackedKeys && !EvictExpiredTokens(now, out retryAfter)) return false;
                token = new TokenWindows();
                _tokens[tokenKey] = token;
            }

            // The token cap is checked before any session entry is created. A call denied on the
            // token cap therefore leaves the session table untouched.
            Prune(token.Calls, now);
            if (token.Calls.Count >= _maxTokenCalls)
            {
                // The delay runs until the oldest counted call leaves the window. For example,
                // with the cap reached and the oldest stamp 45 s old, the retry delay is 15 s.
                retryAfter = Window - (now - token.Calls.Peek());
                return false;
            }

            Queue<DateTime>? session = null;
            if (!string.IsNullOrEmpty(sessionId))
            {
                if (!token.Sessions.TryGetValue(sessionId, out session))
                {
                    // Room is made before inserting, so a token never holds more than
                    // MaxSessionsPerToken sessions.
                    if (token.Sessions.Count >= MaxSessionsPerToken) EvictSessionWindow(token, now);
                    session = new Queue<DateTime>();
                    token.Sessions[sessionId] = session;
                }

                Prune(session, now);
                if (session.Count >= _maxSessionCalls)
                {
                    retryAfter = Window - (now - session.Peek());
                    return false;
                }
            }

            // Both windows are appended only after both checks pass, so a denied call is counted
            // in neither.
            token.Calls.Enqueue(now);
            session?.Enqueue(now);
            retryAfter = TimeSpan.Zero;
            return true;
        }
    }

    /// <summary>Current cardinality of the per-token table (test hook).</summary>
    internal int TrackedKeys { get { lock (_gate) return _tokens.Count; } }

    /// <summary>Current cardinality of one token's per-session table (test hook).</summary>
    internal int TrackedSessions(string? tokenId)
    {
        lock (_gate) return _tokens.TryGetValue(TokenKeyFor(tokenId), out var t) ? t.Sessions.Count : 0;
    }

    /// <summary>
    /// A stamp exactly one Window old counts as expired, because the comparison is &gt;=. This
    /// matches IsExpired.
    /// </summary>
    private static void Prune(Queue<DateTime> times, DateTime now)
    {
        while (times.Count > 0 && now - times.Peek() >= Window) times.Dequeue();
    }

    /// <summary>
    /// Queues are filled in time order, so Last is the newest stamp. A window is idle once its
    /// newest stamp is a full Window old.
    /// </summary>
    private static bool IsExpired(Queue<DateTime> times, DateTime now)
        => times.Count == 0 || now - times.Last() >= Window;

    /// <summary>Drops whole token entries whose token window has expired. Caller holds the lock.</summary>
    private bool EvictExpiredTokens(DateTime now, out TimeSpan retryAfter)
    {
        foreach (var expired in _tokens.Where(kv => IsExpired(kv.Value.Calls, now)).Select(kv => kv.Key).ToList())
        {
            _tokens.Remove(expired);
        }

        if (_tokens.Count < _maxTrackedKeys)
        {
            retryAfter = TimeSpan.Zero;
            return true;
        }

        // Every entry is in-window and the table is still full: deny and tell the caller to retry
        // once the first token window rolls over.
        var oldest = _tokens.Values.Min(t => t.Calls.Last());
        // The smallest newest-stamp belongs to the entry that will expire first, so this is the
        // soonest a slot can free up.
        retryAfter = Window - (now - oldest);
        return false;
    }

    /// <summary>Drops expired session windows, or failing that the most idle one. Caller holds the lock.</summary>
    private static void EvictSessionWindow(TokenWindows token, DateTime now)
    {
        foreach (var expired in token.Sessions.Where(kv => IsExpired(kv.Value, now)).Select(kv => kv.Key).ToList())
        {
            token.Sessions.Remove(expired);
        }

        if (token.Sessions.Count >= MaxSessionsPerToken)
        {
            // The session whose newest stamp is oldest has been idle longest. It is dropped even
            // though its window is still live.
            token.Sessions.Remove(token.Sessions.MinBy(kv => kv.Value.Last()).Key);
        }
    }
}
