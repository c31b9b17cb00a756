using System.Collections.Concurrent;

namespace TalroTix.Sparkplug;

/// <summary>
/// Tracks the 0..255 rollover sequence published with every payload. A missing or repeated value
/// means QoS-0 data was lost and the consumer should close the gap with a rebirth request.
/// </summary>
public sealed class SparkplugSequenceMonitor
{
  private readonly ConcurrentDictionary<SparkplugIdentity, ulong> _last = new();

  /// <summary>Forgets the last sequence seen for an identity, for example after its node restarts.</summary>
  public void Reset(SparkplugIdentity id)
  {
    _ = _last.TryRemove(id, out _);
  }

  public bool Observe(SparkplugIdentity id, ulong seq)
  {
    var gap = false;
    // The first value seen for an identity is never a gap, because there is no prior sequence to
    // compare against.
    _ = _last.AddOrUpdate(
      id,
      _ => seq,
      (_, prev) =>
      {
        // Wraps 255 to 0. Example: prev 255 expects 0, prev 7 expects 8; any other value,
        // including a repeat, is a gap.
        var expected = (prev + 1) % 256;
        if (seq != expected) gap = true;
        // Stores the observed value even on a gap, so the next frame is checked against it and one
        // loss is reported once.
        return seq;
      });
    return gap;
  }
}
