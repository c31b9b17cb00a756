/*
 * Holds a list of merged error entries together with an overflow count, the first and last tick
 * values of that overflow, and a map of reconnect counts keyed by string.
 */
using System;
using System.Collections.Generic;

namespace TalroTix.Telemetry.FleetMetrics;

public sealed class ErrorDrain
{
    public static readonly ErrorDrain Empty = new(new List<ErrorEntry>(), 0, 0, 0);

    public ErrorDrain(List<ErrorEntry> entries, long overflowCount,
                      long overflowFirstTicks, long overflowLastTicks)
    { Entries = entries; OverflowCount = overflowCount;
      OverflowFirstTicks = overflowFirstTicks; OverflowLastTicks = overflowLastTicks; }

    public List<ErrorEntry> Entries { get; }
    public long OverflowCount { get; }
    public long OverflowFirstTicks { get; }
    public long OverflowLastTicks { get; }
    /// <summary>
    /// Defaults to an empty map with ordinal keys, so readers get an empty map rather than null
    /// when no initializer sets it.
    /// </summary>
    public IReadOnlyDictionary<string, long> Reconnects { get; init; }
        = new Dictionary<string, long>(StringComparer.Ordinal);
}
