/*
 * Keeps process-wide broker event counts in static 64-bit fields that any thread can raise with
 * Interlocked increments and read with Interlocked reads. Snapshot gathers these, along with
 * message, byte and drop totals from BrokerStatsAccumulator and RouteHandler, into an immutable
 * CounterSnapshot value. Each value is read on its own, so a snapshot is not one atomic instant: a
 * counter may move between two reads in the same call.
 */
using System.Threading;
using TalroTix.Routes;
using TalroTix.Station;

namespace TalroTix.Telemetry.FleetMetrics
{
  /// <summary>
  /// Process-wide broker counters, read into a snapshot on the report schedule.
  /// </summary>
  public static class BrokerCounters
  {
    /// <summary>
    /// These start at zero and only grow, since nothing here resets them. Every reading is
    /// therefore a total since process start, and subtracting two readings gives the count in
    /// between: for example, 150 connects minus 120 connects is 30.
    /// </summary>
    static long _authFailures, _aclDeniedPublish, _aclDeniedSubscribe, _rateLimited,
                _routeErrors, _actionErrors, _modelErrors, _pythonErrors, _connects, _disconnects,
                _payloadValidationDenied;

    /// <summary>
    /// Interlocked.Read keeps each 64-bit read whole on 32-bit platforms, where a plain long read
    /// could see half of a concurrent increment.
    /// </summary>
    public static long AuthFailures         => Interlocked.Read(ref _authFailures);
    public static long AclDeniedPublish     => Interlocked.Read(ref _aclDeniedPublish);
    public static long AclDeniedSubscribe   => Interlocked.Read(ref _aclDeniedSubscribe);
    public static long RateLimited          => Interlocked.Read(ref _rateLimited);
    public static long RouteErrors          => Interlocked.Read(ref _routeErrors);
    public static long ActionErrors         => Interlocked.Read(ref _actionErrors);
    public static long ModelErrors          => Interlocked.Read(ref _modelErrors);
    public static long PythonErrors         => Interlocked.Read(ref _pythonErrors);
    public static long Connects             => Interlocked.Read(ref _connects);
    public static long Disconnects          => Interlocked.Read(ref _disconnects);
    /// <summary>Publishes refused by a payload validation rule.</summary>
    public static long PayloadValidationDenied => Interlocked.Read(ref _payloadValidationDenied);

    /// <summary>
    /// Interlocked.Increment is atomic, so concurrent callers never lose a count. At long.MaxValue
    /// it wraps to long.MinValue instead of throwing.
    /// </summary>
    public static void IncrementAuthFailures()         => Interlocked.Increment(ref _authFailures);
    public static void IncrementAclDeniedPublish()     => Interlocked.Increment(ref _aclDeniedPublish);
    public static void IncrementAclDeniedSubscribe()   => Interlocked.Increment(ref _aclDeniedSubscribe);
    public static void IncrementRateLimited()          => Interlocked.Increment(ref _rateLimited);
    public static void IncrementRouteErrors()          => Interlocked.Increment(ref _routeErrors);
    public static void IncrementActionErrors()         => Interlocked.Increment(ref _actionErrors);
    public static void IncrementModelErrors()          => Interlocked.Increment(ref _modelErrors);
    public static void IncrementPythonErrors()         => Interlocked.Increment(ref _pythonErrors);
    public static void IncrementConnects()             => Interlocked.Increment(ref _connects);
    public static void IncrementDisconnects()          => Interlocked.Increment(ref _disconnects);
    public static void IncrementPayloadValidationDenied() => Interlocked.Increment(ref _payloadValidationDenied);

    /// <summary>
    /// Named arguments are evaluated in the order written, so these sources are sampled one after
    /// another. A value read later can include activity that happened after an earlier value was
    /// read.
    /// </summary>
    public static CounterSnapshot Snapshot() => new CounterSnapshot(
      connects:                          Connects,
      disconnects:                       Disconnects,
      messagesIn:                        BrokerStatsAccumulator.LifetimePublishesReceived,
      messagesOut:                       BrokerStatsAccumulator.LifetimeMessagesDelivered,
      bytesIn:                           BrokerStatsAccumulator.LifetimeBytesReceived,
      bytesOut:                          BrokerStatsAccumulator.LifetimeBytesSent,
      authFailures:                      AuthFailures,
      aclDeniedPublish:                  AclDeniedPublish,
      aclDeniedSubscribe:                AclDeniedSubscribe,
      rateLimited:                       RateLimited,
      routeDropped:                      RouteHandler.DroppedRouteTopicUpdateCount,
      clusterDropped:                    RouteHandler.ClusterMessagesDropped,
      routeErrors:                       RouteErrors,
      actionErrors:                      ActionErrors,
      modelErrors:                       ModelErrors,
      pythonErrors:                      PythonErrors);
  }

  /// <summary>
  /// Once built, its values do not follow later increments, so it can be passed on and read
  /// whenever convenient.
  /// </summary>
  public readonly struct CounterSnapshot
  {
    /// <summary>
    /// All sixteen parameters are longs, so two swapped positional arguments would still compile.
    /// Snapshot passes each one by name, which keeps the order from mattering there.
    /// </summary>
    public CounterSnapshot(
      long connects, long disconnects,
      long messagesIn, long messagesOut,
      long bytesIn,    long bytesOut,
      long authFailures, long aclDeniedPublish, long aclDeniedSubscribe,
      long rateLimited, long routeDropped, long clusterDropped,
      long routeErrors, long actionErrors, long modelErrors, long pythonErrors)
    {
      Connects = connects;
      Disconnects = disconnects;
      MessagesIn = messagesIn;
      MessagesOut = messagesOut;
      BytesIn = bytesIn;
      BytesOut = bytesOut;
      AuthFailures = authFailures;
      AclDeniedPublish = aclDeniedPublish;
      AclDeniedSubscribe = aclDeniedSubscribe;
      RateLimited = rateLimited;
      RouteDropped = routeDropped;
      ClusterDropped = clusterDropped;
      RouteErrors = routeErrors;
      ActionErrors = actionErrors;
      ModelErrors = modelErrors;
      PythonErrors = pythonErrors;
    }

    public long Connects { get; }
    public long Disconnects { get; }
    public long MessagesIn { get; }
    public long MessagesOut { get; }
    // Lifetime payload bytes in/out.
    public long BytesIn { get; }
    public long BytesOut { get; }
    public long AuthFailures { get; }
    public long AclDeniedPublish { get; }
    public long AclDeniedSubscribe { get; }
    public long RateLimited { get; }
    /// <summary>
    /// RouteDropped and ClusterDropped are filled from RouteHandler's drop counts, not from fields
    /// of BrokerCounters.
    /// </summary>
    public long RouteDropped { get; }
    public long ClusterDropped { get; }
    public long RouteErrors { get; }
    public long ActionErrors { get; }
    public long ModelErrors { get; }
    public long PythonErrors { get; }
  }
}
