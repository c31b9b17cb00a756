using System;
using System.Collections.Generic;
using System.Threading;

namespace TalroTix.Telemetry.FleetMetrics;

/// <summary>
/// Mutable holder for one merged error signature. Counters and timestamps are
/// read through Interlocked so snapshots never see torn 64-bit values.
/// </summary>
public sealed class ErrorEntry
{
    /// <summary>
    /// Both tick fields start at firstSeenTicks, so a new entry spans zero time until a later Hit
    /// pushes LastSeenTicks forward.
    /// </summary>
    public ErrorEntry(string fp, string component, string source, string message, long firstSeenTicks)
    {
        Fp           = fp;
        Component    = component;
        Source       = source;
        Message      = message;
        Template     = message;   // pre-scrubbed canonical template (identity default)
        _firstSeenTicks = firstSeenTicks;
        _lastSeenTicks  = firstSeenTicks;
    }

    public string Fp        { get; }
    public string Source    { get; }
    public string Component { get; }
    public string Message   { get; }
    // First-seen classification (display only). Never part of identity.
    public string Template      { get; init; }
    public string RouteType     { get; init; }
    public string ExceptionType { get; init; }
    // Server-side classification of this error.
    public ErrorClassification Classification { get; init; }

    // Latest non-null enrichment; replaced as a single reference.
    public IReadOnlyDictionary<string, string>? Params { get; private set; }
    public string? Frame { get; private set; }
    public IReadOnlyDictionary<string, string>? Context { get; private set; }

    // ---- Mutable state ----
    // 64-bit values are updated and read through Interlocked to avoid torn reads.
    private long _count;
    public long Count => Interlocked.Read(ref _count);

    private long _firstSeenTicks;
    public long FirstSeenTicks => Interlocked.Read(ref _firstSeenTicks);

    private long _lastSeenTicks;
    public long LastSeenTicks => Interlocked.Read(ref _lastSeenTicks);

    private readonly Dictionary<string, (long Count, long LastSeen)> _sources
        = new(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, (long Count, long LastSeen)> Sources => _sources;

    private long _sourcesOmittedCount;
    public long SourcesOmittedCount => _sourcesOmittedCount;

    internal void Hit(long nowTicks, long count) => Hit(Source, nowTicks, count, null, null, null);

    internal void Hit(string source, long nowTicks, long count,
                      IReadOnlyDictionary<string, string>? parameters, string? frame,
                      IReadOnlyDictionary<string, string>? context)
    {
        // Count is bumped before the source map, so a concurrent Count read can run ahead of the
        // per-source totals.
        Interlocked.Add(ref _count, count);
        // A max rather than a plain store, so an out-of-order event with an older timestamp never
        // moves LastSeenTicks backwards.
        ErrorAggregator.InterlockedMax(ref _lastSeenTicks, nowTicks);
        AddSource(source, count, nowTicks);
        // Latest-non-null-wins on context enrichment (data absent on early events)
        if (parameters is not null) Params  = parameters;
        if (frame      is not null) Frame   = frame;
        if (context    is not null) Context = context;
    }

    /// <summary>
    /// Only the 50 sources seen first keep their own slot; a later source is never promoted, even
    /// if its count grows past theirs.
    /// </summary>
    private void AddSource(string source, long count, long lastSeen)
    {
        // _sources is a plain Dictionary and _sourcesOmittedCount a plain field; neither goes
        // through Interlocked like the counters.
        if (_sources.TryGetValue(source, out var cur))
            _sources[source] = (cur.Count + count, Math.Max(cur.LastSeen, lastSeen));
        else if (_sources.Count < 50)
            _sources[source] = (count, lastSeen);
        else
            _sourcesOmittedCount += count; // beyond the 50-source cap only the count is kept
    }

    internal void Merge(ErrorEntry other)
    {
        Interlocked.Add(ref _count, other.Count);
        // Min and max make merging order-independent: merging A into B or B into A gives the same
        // span and total.
        ErrorAggregator.InterlockedMin(ref _firstSeenTicks, other.FirstSeenTicks);
        ErrorAggregator.InterlockedMax(ref _lastSeenTicks,  other.LastSeenTicks);
        // Merged sources go through the same cap, so a source already known here keeps adding up
        // while new ones beyond 50 only add to the omitted count.
        foreach (var (key, val) in other._sources) AddSource(key, val.Count, val.LastSeen);
        _sourcesOmittedCount += other._sourcesOmittedCount;
        // Fill only what is still unset (a caller merging into a just-created
        // empty slot must not lose the enrichment).
        Params  ??= other.Params;
        Frame   ??= other.Frame;
        Context ??= other.Context;
    }

    // Source with the highest count; ordinal tie-break.
    // Falls back to Source when no sources have been recorded.
    internal string TopSource()
    {
        // topCount starts at -1 so the first source always wins even with a count of 0; top! is
        // only dereferenced once top is set.
        string? top = null;
        long topCount = -1;
        foreach (var (key, val) in _sources)
        {
            // Example: {"b":5, "a":5, "c":3} gives "a", the ordinal-smallest of the tied highest
            // counts.
            if (val.Count > topCount || (val.Count == topCount && string.CompareOrdinal(key, top!) < 0))
            { top = key; topCount = val.Count; }
        }
        return top ?? Source;
    }

    internal ErrorReportEntry ToReport()
    {
        // The report's Source and Sig come from the busiest source, not from the Source this entry
        // was created with.
        var topSource = TopSource();
        var list = new List<ErrorSourceEntry>(_sources.Count);
        foreach (var (key, val) in _sources) list.Add(new ErrorSourceEntry(key, val.Count, val.LastSeen));
        // Count desc, ordinal asc
        list.Sort(static (a, b) =>
        {
            int c = b.Count.CompareTo(a.Count);
            return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
        });
        // Classification may be null; each field below then falls back to Internal, Error and
        // non-transient.
        var c = Classification;
        return new ErrorReportEntry(
            Sig: ErrorAggregator.Signature(Component, topSource, Message),
            Component: Component, Source: topSource, Count: Count,
            FirstSeenTicks: ErrorAggregator.FirstSeenOf(FirstSeenTicks, LastSeenTicks),
            LastSeenTicks: LastSeenTicks, Message: Message)
        {
            Fp = Fp, Template = Template,
            Params = Params,
            // Connector family applies to route entries only.
            ConnectorType = Component == "route" ? RouteType : null,
            Category  = c?.Category  ?? ErrorCategory.Internal,
            Severity  = c?.Severity  ?? ErrorSeverity.Error,
            Transient = c?.Transient ?? false,
            Hint      = c?.Hint is { Length: > 300 } h
                            ? h[..300] : c?.Hint,
            ExceptionType = ExceptionType,
            Frame = Frame, Context = Context,
            Sources = list, SourcesOmitted = _sourcesOmittedCount
        };
    }
}

/// <summary>Per-source contribution inside one merged error (≤ 50 per signature).</summary>
public readonly record struct ErrorSourceEntry(string Name, long Count, long LastSeenTicks);
