using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.MCP;

/// <summary>
/// Per-token session and rate limiting for the MCP HTTP surface.
/// </summary>
/// <remarks>
/// This class caps what a single token can do on the HTTP surface: how many sessions it may hold
/// open, how fast it may start new ones, and how long a server-stream may stay open.
/// </remarks>
public sealed class McpSessionGovernor : IDisposable
{
    /// <summary>
    /// Defaults for configuration; the constructor itself rejects values below 1 and a non-positive
    /// stream lifetime.
    /// </summary>
    public const int DefaultMaxSessionsPerToken = 20;
    public const int DefaultMaxInitializePerMinute = 30;
    public const int DefaultStreamMaxLifetimeMinutes = 60;

    private static readonly TimeSpan RateWindow = TimeSpan.FromMinutes(1);

    /// <summary>
    /// All fields are read and written only under _gate. A state is dropped from _byToken once
    /// IsEmpty holds, so idle tokens leave no entry behind.
    /// </summary>
    private sealed class TokenState
    {
        public readonly Dictionary<string, CancellationTokenSource> Sessions = new(StringComparer.Ordinal);
        public readonly HashSet<CancellationTokenSource> Requests = new();
        public readonly Queue<DateTimeOffset> Initializes = new();
        /// <summary>
        /// Initializes admitted but whose Admission is not yet disposed; counted against the
        /// session ceiling so concurrent initializes cannot overshoot it.
        /// </summary>
        public int Pending;

        public bool IsEmpty => Sessions.Count == 0 && Requests.Count == 0 && Initializes.Count == 0 && Pending == 0;
    }

    /// <summary>
    /// The outcome of an <c>initialize</c> admission check. An admitted slot is reserved until
    /// <see cref="Dispose"/>.
    /// </summary>
    public readonly struct Admission(McpSessionGovernor? owner, string? tokenId, McpSessionGovernor.Refusal refusal, TimeSpan retryAfter) : IDisposable
    {
        public McpSessionGovernor.Refusal Refusal { get; } = refusal;
        public TimeSpan RetryAfter { get; } = retryAfter;
        public bool Admitted => Refusal == McpSessionGovernor.Refusal.None;

        public void Dispose()
        {
            // Refused admissions carry a null owner, so disposing them never decrements Pending;
            // only an admitted slot is released, once per Dispose call.
            if (owner != null && tokenId != null && Admitted) owner.Release(tokenId);
        }
    }

    /// <summary>
    /// Cancels the request's work when its lifetime expires or its token is closed.
    /// <see cref="Token"/> is what the application sees.
    /// </summary>
    public sealed class TrackedRequest : IDisposable
    {
        private readonly McpSessionGovernor? _owner;
        private readonly string? _tokenId;
        private readonly CancellationTokenSource _cts;
        private readonly CancellationTokenSource _lifetime;

        public TrackedRequest(McpSessionGovernor owner, string tokenId, CancellationTokenSource cts, CancellationTokenSource lifetime)
        {
            _owner = owner;
            _tokenId = tokenId;
            _cts = cts;
            _lifetime = lifetime;
        }

        public CancellationToken Token => _cts.Token;

        public void Dispose()
        {
            // Removal happens under the governor's lock before disposal, so CloseToken can no
            // longer collect this source once it is gone from Requests.
            lock (_owner!._gate)
            {
                if (_owner._byToken.TryGetValue(_tokenId!, out var state) && state.Requests.Remove(_cts))
                    _owner.Forget(_tokenId!, state);
            }

            _cts.Dispose();
            // _lifetime is null for non-stream requests, hence the conditional dispose.
            _lifetime?.Dispose();
        }
    }

    public enum Refusal
    {
        None,
        TooManySessions,
        TooManyInitializes,
    }

    private readonly TimeProvider _time;
    private bool _subscribed;
    private readonly Dictionary<string, TokenState> _byToken = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public McpSessionGovernor(int maxSessionsPerToken, int maxInitializePerMinute, TimeSpan streamMaxLifetime, TimeProvider? time = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxSessionsPerToken, 1, nameof(maxSessionsPerToken));
        ArgumentOutOfRangeException.ThrowIfLessThan(maxInitializePerMinute, 1, nameof(maxInitializePerMinute));
        if (streamMaxLifetime <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(streamMaxLifetime));

        MaxSessionsPerToken = maxSessionsPerToken;
        MaxInitializePerMinute = maxInitializePerMinute;
        StreamMaxLifetime = streamMaxLifetime;
        _time = time ?? TimeProvider.System;
    }

    public static McpSessionGovernor FromConfig(McpConfiguration config) => new(
        config.MaxSessionsPerToken, config.MaxInitializePerMinute, TimeSpan.FromMinutes(config.StreamMaxLifetimeMinutes));

    /// <summary>Per-token ceiling on tracked sessions plus <c>initialize</c> requests still in flight.</summary>
    public int MaxSessionsPerToken { get; }

    /// <summary>Per-token ceiling on sessions started, counted over a rolling minute.</summary>
    public int MaxInitializePerMinute { get; }

    /// <summary>How long one request, and so one stream, may stay open.</summary>
    public TimeSpan StreamMaxLifetime { get; }

    /// <summary>
    /// Reserves a slot for an <c>initialize</c>. Refuses when the token already holds
    /// <see cref="MaxSessionsPerToken"/> sessions or has started <see cref="MaxInitializePerMinute"/> in
    /// the last minute. The slot is held until the returned <see cref="Admission"/> is disposed.
    /// </summary>
    public Admission TryAdmitInitialize(string tokenId)
    {
        // Time is read before taking the lock; Prune and the Enqueue below use this single
        // instant.
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            var state = StateFor(tokenId);
            // Stale timestamps are dropped first so the rate check below counts only the last
            // minute.
            Prune(state, now);

            // Pending is added so initializes still in flight count as sessions; e.g. with a
            // ceiling of 20, 18 sessions plus 2 pending refuses the next one.
            if (state.Sessions.Count + state.Pending >= MaxSessionsPerToken)
                return new(null, null, Refusal.TooManySessions, TimeSpan.FromSeconds(30));

            if (state.Initializes.Count >= MaxInitializePerMinute)
            {
                // The oldest timestamp frees the window first. E.g. oldest at 12:00:10, now
                // 12:00:55: wait is 15 s. The result is rounded up and never below 1 s.
                var wait = state.Initializes.Peek() + RateWindow - now;
                return new(null, null, Refusal.TooManyInitializes, TimeSpan.FromSeconds(Math.Max(1, Math.Ceiling(wait.TotalSeconds))));
            }

            // Only admitted initializes are recorded, so refused attempts do not extend the
            // window.
            state.Initializes.Enqueue(now);
            state.Pending++;
            return new(this, tokenId, Refusal.None, TimeSpan.Zero);
        }
    }

    private void Release(string tokenId)
    {
        lock (_gate)
        {
            // The Pending > 0 guard keeps a second Release from driving the count negative.
            if (_byToken.TryGetValue(tokenId, out var state) && state.Pending > 0)
            {
                state.Pending--;
                Forget(tokenId, state);
            }
        }
    }

    /// <summary>
    /// Runs a session's work under its own cancellation, linked to the request's.
    /// </summary>
    /// <remarks>
    /// <c>tokenId</c> or <c>sessionId</c> of <c>null</c> runs untracked.
    /// </remarks>
    public async Task RunSessionAsync(string? tokenId, string? sessionId, Func<CancellationToken, Task> run, CancellationToken cancellationToken)
    {
        if (tokenId == null || sessionId == null)
        {
            await run(cancellationToken).ConfigureAwait(false);
            return;
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A repeated sessionId replaces the earlier source; the finally block then removes the
        // entry only if it still holds this run's source.
        lock (_gate) StateFor(tokenId).Sessions[sessionId] = cts;

        try
        {
            await run(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // cancelled by a token close: an expected end, not a fault
        }
        finally
        {
            lock (_gate)
            {
                if (_byToken.TryGetValue(tokenId, out var state)
                    && state.Sessions.TryGetValue(sessionId, out var tracked)
                    && ReferenceEquals(tracked, cts))
                {
                    state.Sessions.Remove(sessionId);
                    Forget(tokenId, state);
                }
            }
        }
    }

    /// <summary>
    /// Registers a request's cancellation against <paramref name="tokenId"/>, with its own lifetime for a
    /// stream. Closing the token and the lifetime each cancel the work, not the connection.
    /// </summary>
    public TrackedRequest TrackRequest(string tokenId, bool isStream, CancellationToken requestAborted)
    {
        // The lifetime timer runs on the injected TimeProvider, so tests can advance it. Only
        // streams get one.
        var lifetime = isStream ? new CancellationTokenSource(StreamMaxLifetime, _time) : null;
        var cts = lifetime is null
            ? CancellationTokenSource.CreateLinkedTokenSource(requestAborted)
            : CancellationTokenSource.CreateLinkedTokenSource(requestAborted, lifetime.Token);

        lock (_gate) StateFor(tokenId).Requests.Add(cts);
        // lifetime may be null here; TrackedRequest disposes it conditionally.
        return new(this, tokenId, cts, lifetime!);
    }

    /// <summary>
    /// Ends a token's MCP work: every session and in-flight request is cancelled. Returns the number
    /// of sessions and requests that were cancelled.
    /// </summary>
    public int CloseToken(string tokenId)
    {
        List<CancellationTokenSource> victims;
        lock (_gate)
        {
            if (!_byToken.TryGetValue(tokenId, out var state)) return 0;
            // Sources are copied under the lock and cancelled outside it, so cancellation
            // callbacks that re-enter the governor (Dispose, RunSessionAsync's finally) do not run
            // while _gate is held.
            victims = new(state.Sessions.Values.Count + state.Requests.Count);
            victims.AddRange(state.Sessions.Values);
            victims.AddRange(state.Requests);
        }

        foreach (var cts in victims)
        {
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { /* torn down between the read above and here */ }
        }

        // Counts sources that were targeted, including any already disposed when Cancel was
        // attempted.
        return victims.Count;
    }

    /// <summary>Binds <see cref="McpTokenStore.TokenInvalidated"/> to <see cref="CloseToken"/>, once.</summary>
    public void SubscribeToTokenStore()
    {
        // Not synchronised; concurrent calls could subscribe twice.
        if (_subscribed) return;
        McpTokenStore.TokenInvalidated += OnTokenInvalidated;
        _subscribed = true;
    }

    /// <summary>Sessions and pending initializes a token currently occupies. For tests and diagnostics.</summary>
    public int SessionCount(string tokenId)
    {
        lock (_gate) return _byToken.TryGetValue(tokenId, out var state) ? state.Sessions.Count + state.Pending : 0;
    }

    /// <summary>Requests a token currently has in flight. For tests and diagnostics.</summary>
    public int RequestCount(string tokenId)
    {
        lock (_gate) return _byToken.TryGetValue(tokenId, out var state) ? state.Requests.Count : 0;
    }

    private void OnTokenInvalidated(string tokenId) => CloseToken(tokenId);

    private TokenState StateFor(string tokenId)
    {
        if (!_byToken.TryGetValue(tokenId, out var state)) _byToken[tokenId] = state = new();
        return state;
    }

    private static void Prune(TokenState state, DateTimeOffset now)
    {
        while (state.Initializes.Count > 0 && state.Initializes.Peek() + RateWindow <= now)
            state.Initializes.Dequeue();
    }

    private void Forget(string tokenId, TokenState state)
    {
        // Pruning first lets a token whose only remaining data is expired timestamps be removed.
        Prune(state, _time.GetUtcNow());
        if (state.IsEmpty) _byToken.Remove(tokenId);
    }
    /// <summary>
    /// Unsubscribes from the static event, which otherwise keeps this instance reachable.
    /// </summary>
    public void Dispose()
    {
        if (_subscribed)
        {
            McpTokenStore.TokenInvalidated -= OnTokenInvalidated;
            _subscribed = false;
        }
    }
}
