using System.Collections.Concurrent;

namespace TalroTix.Sparkplug;

/// <summary>
/// Caps the rate at which rebirth requests reach an edge node. A new node emits no DEATH, so a
/// broker declaring a gap at boot (before it has learned the node's sequence) and HA reconnects
/// would otherwise each provoke a rebirth. One allowed rebirth per identity per window is enough;
/// the next NBIRTH is authoritative.
/// </summary>
public sealed class SparkplugRebirthThrottle
{
  private readonly long _minIntervalMs;
  private readonly ConcurrentDictionary<SparkplugIdentity, long> _lastAllowed = new();

  public SparkplugRebirthThrottle(long minIntervalMs)
  {
    _minIntervalMs = minIntervalMs;
  }

  /// <summary>True when the caller should issue a rebirth; false when one was already allowed within the interval.</summary>
  public bool Allow(SparkplugIdentity id, long nowMs)
  {
    // Set inside the delegates because AddOrUpdate may run them more than once under contention;
    // the final run decides.
    var allowed = false;
    _lastAllowed.AddOrUpdate(
      id,
      _ =>
      {
        allowed = true;
        return nowMs;
      },
      (_, last) =>
      {
        // The window is measured from the last allowed request, not the last attempt, so steady
        // retries cannot push it forward. Example: interval 5000, allowed at 1000, asked at 5999
        // is refused, at 6000 allowed.
        if (nowMs - last >= _minIntervalMs)
        {
          allowed = true;
          return nowMs;
        }
        return last;
      });
    return allowed;
  }
}
