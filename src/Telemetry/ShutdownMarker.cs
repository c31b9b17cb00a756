using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalroTix.Certificates;

namespace TalroTix.Telemetry
{
  // Whether the previous run ended in a deliberate stop or was killed.
  //
  // KILLED RUNS WROTE NOTHING. The graceful path writes a census final snapshot
  // and then logs "Goodbye" - so every SIGKILL, every OOM, every hypervisor
  // reset and every VM crash left the customer's most recent event as a live
  // `bootstrap` / `start` / `connected`: a broker on a schedule could kill -9
  // HOURLY and the telemetry showed a perfectly healthy running fleet.
  //
  // THE MARKER. `lifecycle-alive.json`, rewritten once per beat. A file that is
  // still marked ALIVE when the NEXT run starts is by definition a run that
  // did not deliberately stop - anything that killed this one leaves the file
  // behind. A deliberate stop writes a `last-shutdown.json` BEFORE the deadline-bound
  // drain, so a flush that runs long still leaves the real reason down, and
  // the kill after that deadline cannot re-classify a clean exit as
  // `unknown`. Reason is what makes the event answer anything: a
  // `signal` cycle is an operator stopping the service; an `unknown` one is a
  // kill, a crash or a power loss.
  public sealed class ShutdownMarker
  {
    /// <summary>
    /// Both timestamps are nullable so a partly written or hand-edited file still deserialises and
    /// is judged by what it holds.
    /// </summary>
    sealed class AliveFile
    {
      public DateTime? StartedAt { get; set; }
      public DateTime? LastAliveAt { get; set; }
    }

    sealed class ShutdownFile
    {
      public string Reason { get; set; }
      public string ExceptionType { get; set; }
      public DateTime? StartedAt { get; set; }
      public DateTime? At { get; set; }
    }

    public const string AliveFileName = "lifecycle-alive.json";
    public const string ShutdownFileName = "last-shutdown.json";

    public const string ReasonGraceful = "graceful";
    public const string ReasonSignal = "signal";
    public const string ReasonUnhandled = "unhandled";
    public const string ReasonUnknown = "unknown";

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
      DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // The one tripwire per PROCESS - AppDomain.UnhandledException fires once,
    // and only the owner that `StartDefault` wired may report, so an embedded
    // second instance in the same domain cannot double-stamp a crash.
    static ShutdownMarker _current;

    readonly string _alivePath;
    readonly string _shutdownPath;
    readonly Func<DateTime> _utcNow;

    DateTime _startedAt;
    bool _stopped;
    /// <summary>
    /// Volatile because the signal callback sets it on another thread without taking the lock, and
    /// MarkStopping reads it.
    /// </summary>
    volatile bool _signalled;

    // Held for the life of the process so the signal registrations stay in place.
    static IDisposable _sigterm;
    static IDisposable _sigint;

    /// <summary>What the LAST run did, as loaded at startup.</summary>
    public PreviousExit Previous { get; private set; }

    /// <summary>
    /// Serialises Start, Touch and MarkStopped, so a beat cannot rewrite the alive file after the
    /// shutdown record has been written.
    /// </summary>
    readonly object _gate = new();

    /// <param name="directory">Where the two marker files live.</param>
    /// <param name="utcNow">Injectable so tests are deterministic.</param>
    public ShutdownMarker(string directory, Func<DateTime> utcNow = null)
    {
      _alivePath = Path.Combine(directory, AliveFileName);
      _shutdownPath = Path.Combine(directory, ShutdownFileName);
      _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>The live marker for this process, to be stopped at shutdown.</summary>
    public static ShutdownMarker Current => _current;

    /// <summary>
    /// What the broker hears about the run that PRECEDED this one - the
    /// wire shape, or null when there is nothing worth saying.
    /// </summary>
    public static object PreviousExitForReport() => _current?.Previous?.ToWire();

    /// <summary>
    /// The start of the run that ENDED, for the same envelope fields.
    /// A `graceful` run still reports its own start: an update's "down for 12
    /// seconds" is only worth 12 seconds when it is THIS outage someone was told about.
    /// </summary>
    public static string PreviousStartedAtForReport() =>
      _current?.Previous is { } p ? PreviousExit.Iso(p.PreviousStartedAt) : null;

    /// <summary>
    /// Start now and put the teardown tripwires in. Null if the
    /// location is unwritable - accounting for a crash never takes the host
    /// down with it.
    /// </summary>
    public static ShutdownMarker StartDefault(CancellationToken hostStarted)
    {
      try
      {
        var dir = DefaultDirectory();
        Directory.CreateDirectory(dir);
        var marker = new ShutdownMarker(dir);
        marker.Start();
        // Set before the handlers are attached, so a crash or signal arriving at once finds the
        // marker to record on.
        _current = marker;

        // Fires on a terminating crash; the exception type is recorded, never the message, and is
        // cut to 200 characters.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
          _current?.MarkStopped(
            ReasonUnhandled,
            (e.ExceptionObject as Exception)?.GetType().FullName);

        // POSIX SIGTERM / SIGINT only. SIGKILL, SIGSTOP, a Windows "End Task" / taskkill
        // and a VM fault are uncatchable here and stay exactly what they are today:
        // `unknown`. Registering these never changes whether the process
        // dies; it records the reason when a deliberate signal arrives
        // BEFORE the deadline-bound drain the graceful path still bought.
        // Registered once the host has started: the newest registration runs first and the
        // host's own cancels the rest, so these must come after it to be heard.
        if (!OperatingSystem.IsWindows())
          hostStarted.Register(() =>
        {
          // Only notes the signal; the reason is written later by MarkStopping, so a signal whose
          // stop never completes still reads as "unknown".
          _sigterm = PosixSignalRegistration.Create(
            PosixSignal.SIGTERM,
            _ => _current?.NoteSignal());
          _sigint = PosixSignalRegistration.Create(
            PosixSignal.SIGINT,
            _ => _current?.NoteSignal());
        });

        return marker;
      }
      catch { return null; }
    }

    // Beside the certificate store's data root when there is one; otherwise a
    // per-machine folder on Windows and the install directory elsewhere.
    internal static string DefaultDirectory() =>
      BrokerCertificateStore.DataRootForStorage()
      ?? (OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Calrorel")
        : AppContext.BaseDirectory);

    /// <summary>Record the start: close the old books, open new ones.</summary>
    public void Start()
    {
      lock (_gate)
      {
        // Whole seconds, so the stored times match the second-precision ISO rendering and compare
        // equal after a round trip.
        var now = Whole(_utcNow());
        // Must run before the delete and the new alive write below, or the previous run's evidence
        // would already be overwritten.
        Previous = ReadPrevious();

        // The previous run's books are read first, then closed. THIS run's
        // books open as alive, so a kill leaves them reading 'unknown' - which
        // makes crash accounting work without the crash doing any writing.
        // A leftover shutdown marker would otherwise answer "previous run's
        // answer" with a reason that now belongs to an older run.
        try { File.Delete(_shutdownPath); }
        catch { /* best effort */ }

        _startedAt = now;
        _stopped = false;
        _signalled = false;
        Write(_alivePath, new AliveFile { StartedAt = now, LastAliveAt = now });
      }
    }

    /// <summary>Rewrite the liveness line (once per report tick).</summary>
    public void Touch()
    {
      lock (_gate)
      {
        if (_stopped) return;
        Write(_alivePath, new AliveFile { StartedAt = _startedAt, LastAliveAt = Whole(_utcNow()) });
      }
    }

    /// <summary>
    /// A deliberate stop signal arrived - noted now, recorded as the reason
    /// by MarkStopping.
    /// </summary>
    public void NoteSignal() => _signalled = true;

    /// <summary>Record that a deliberate stop is under way.</summary>
    public void MarkStopping() => MarkStopped(_signalled ? ReasonSignal : ReasonGraceful);

    /// <summary>
    /// Record the end of this run with a reason, so disappearance reads as a
    /// stop or a cause rather than "unaccounted for".
    /// </summary>
    public void MarkStopped(string reason, string exceptionType = null)
    {
      lock (_gate)
      {
        // First reason wins: a crash after a graceful stop, or a second stop call, cannot
        // overwrite the recorded reason.
        if (_stopped) return;
        _stopped = true;

        var now = Whole(_utcNow());
        // The alive file is rewritten first with the same instant, so both files agree on this
        // run's start.
        Write(_alivePath, new AliveFile { StartedAt = _startedAt, LastAliveAt = now });
        Write(_shutdownPath, new ShutdownFile
        {
          Reason = reason,
          ExceptionType = Trim(exceptionType),
          StartedAt = _startedAt,
          At = now,
        });
      }
    }

    PreviousExit ReadPrevious()
    {
      AliveFile alive = null;
      ShutdownFile shutdown = null;
      try { if (File.Exists(_alivePath)) alive = JsonSerializer.Deserialize<AliveFile>(File.ReadAllText(_alivePath), Json); }
      catch { /* unreadable is still "no clean marker" */ }
      try { if (File.Exists(_shutdownPath)) shutdown = JsonSerializer.Deserialize<ShutdownFile>(File.ReadAllText(_shutdownPath), Json); }
      catch { /* same */ }

      // A SHUTDOWN MARKER only counts for the run it ended. Reading the enum
      // straight off the file would let last week's `signal` survive into every
      // run after a crash - confidently wrong, where "unknown" was the truthful
      // answer the whole time.
      if (shutdown is { StartedAt: { } s, At: { } a, Reason: { } why } &&
          (alive?.StartedAt is not { } aliveStarted || aliveStarted == s) && a >= s)
      {
        return new PreviousExit(why, a, s, shutdown.ExceptionType);
      }

      // No matching shutdown record but an alive file exists: the run ended without a stop record,
      // so it is reported as "unknown".
      if (alive?.StartedAt is { } started)
      {
        // An interrupted run has no at - what was provably known then was the
        // last time it was alive, falling back to its start only when that is
        // missing or earlier.
        var at = alive.LastAliveAt is { } l && l >= started ? l : started;
        return new PreviousExit(ReasonUnknown, at, started, null);
      }

      // Neither file readable, as on a first install, so there is no previous run to report.
      return null;
    }

    // Whole seconds, UTC.
    static DateTime Whole(DateTime t) => new(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);

    static void Write<T>(string path, T file)
    {
      try
      {
        // Written to a side file and moved over the target, so a kill mid-write leaves the old
        // file whole rather than a truncated one.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(file, Json));
        File.Move(tmp, path, overwrite: true);
      }
      catch { /* best effort: a marker that cannot be written leaves `unknown` */ }
    }

    /// <summary>
    /// Example: a 250-character type name is stored as its first 200 characters; null passes
    /// through.
    /// </summary>
    static string Trim(string s) => s is { Length: > 200 } ? s[..200] : s;
  }
}
