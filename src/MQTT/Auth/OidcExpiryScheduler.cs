using System.Collections.Concurrent;

namespace TalroTix.MQTT.Auth;

/// <summary>
/// Schedules the server-side mid-session OIDC disconnect.
///
/// One timer per connection, keyed by the connection's MQTT client id. The
/// callback is injected (in production: issue a Disconnect server action) so
/// this class has no dependency on the MQTT server and is unit-testable without
/// a broker. Dispose it on server stop to cancel all outstanding timers.
/// </summary>
public sealed class OidcExpiryScheduler : IDisposable
{
    private readonly Func<string, Task> _disconnect;
    private readonly TimeSpan _grace;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Holds at most one source per client id; each entry belongs to the RunAsync that received it.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _timers = new();

    /// <param name="disconnect">Invoked with the client id once the token is due.</param>
    /// <param name="grace">Extra delay after <c>exp</c> before disconnecting.</param>
    /// <param name="now">Clock source; injectable so tests can drive expiry deterministically.</param>
    public OidcExpiryScheduler(Func<string, Task> disconnect, TimeSpan grace, Func<DateTimeOffset>? now = null)
    {
        _disconnect = disconnect;
        _grace = grace;
        // Defaults to the UTC wall clock when no clock is injected.
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The exact delay until a token expiring at <paramref name="expiresAt"/>
    /// is <paramref name="grace"/> past due, measured from <paramref name="now"/>.
    /// Exposed static so the timing contract is verifiable without building a
    /// scheduler around it.
    /// </summary>
    public static TimeSpan ExpiryDelay(DateTimeOffset expiresAt, DateTimeOffset now, TimeSpan grace)
    {
        // For example, exp 10:00:00, now 09:59:00 and 30 s grace give 90 s; a token already past
        // exp plus grace gives zero, which disconnects at once.
        var delay = expiresAt - now + grace;
        return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
    }

    /// <summary>
    /// (Re)arm the expiry timer for a connection. Any timer already pending for
    /// the same client id is cancelled first, so a re-login that supersedes a
    /// prior session simply reschedules rather than stacking disconnects.
    /// </summary>
    public void Schedule(string clientId, DateTimeOffset expiresAt)
    {
        if (string.IsNullOrEmpty(clientId))
        {
            return;
        }

        // Cancelling first means a reschedule never leaves two timers for one client id.
        Cancel(clientId);

        var cts = new CancellationTokenSource();
        _timers[clientId] = cts;

        // Fire-and-forget: the task is not awaited, and every exception is caught inside RunAsync.
        _ = RunAsync(clientId, ExpiryDelay(expiresAt, _now(), _grace), cts);
    }

    private async Task RunAsync(string clientId, TimeSpan delay, CancellationTokenSource cts)
    {
        try
        {
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, cts.Token).ConfigureAwait(false);
            }

            // With a zero delay no await observes the token, so this check still lets a cancel
            // that came in first stop the disconnect.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            await _disconnect(clientId).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelled by a re-login or a broker stop; the superseding timer or
            // shutdown owns the connection from here.
        }
        catch
        {
            // A failed disconnect (client already gone) is benign — the client is
            // not on the wire, so there is nothing left to drain.
        }
        finally
        {
            // Only retire our own entry — a re-schedule may have replaced it.
            if (_timers.TryGetValue(clientId, out var current) && ReferenceEquals(current, cts))
            {
                // Another reschedule could land between this check and the removal; the window is
                // tolerated.
                _timers.TryRemove(clientId, out _);
            }
        }
    }

    /// <summary>Cancel any pending expiry timer for a connection (explicit logout / disconnect).</summary>
    public void Cancel(string clientId)
    {
        if (_timers.TryRemove(clientId, out var cts))
        {
            try
            {
                cts.Cancel();
            }
            catch
            {
                // Already cancelled/disposed.
            }

            // Cancel has already removed the entry, so the running task's finally finds nothing to
            // remove and leaves any newer timer alone.
            cts.Dispose();
        }
    }

    public void Dispose()
    {
        // Each source is cancelled, so pending delays end with OperationCanceledException and no
        // disconnect runs.
        foreach (var kvp in _timers)
        {
            try
            {
                kvp.Value.Cancel();
                kvp.Value.Dispose();
            }
            catch
            {
                // Shutting down; nothing to report.
            }
        }

        _timers.Clear();
    }
}
