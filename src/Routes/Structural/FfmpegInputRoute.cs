/*
 * Every capture goes through StartCaptureAsync, whether it comes from StartAsync or an event's
 * START or CAPTURE. Under _captureGate it stops the previous capture and launches RunAttemptsAsync
 * in the background. RunAttemptsAsync runs the capture attempts one by one through RunOneAsync,
 * which starts ffmpeg and hands its stdout to the subclass's PumpAsync. _captureCts and _capture
 * describe the single capture that is owned at any time. Callers get no capture errors; these
 * reach only Status and the log.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using TalroTix.Routes.Base;
using TalroTix.Station;

namespace TalroTix.Routes.Structural;

/// <summary>
/// Common part of VIDEO_INPUT and AUDIO_INPUT: runs ffmpeg on the configured source and publishes
/// what it writes to stdout, cut into messages by the subclass, to the destination topic. Starting
/// the route starts a capture; an event's QUERY is START, STOP or CAPTURE &lt;seconds&gt;. The capture
/// attempts of a device source are tried in order until one produces output within the startup
/// timeout.
/// </summary>
public abstract class FfmpegInputRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute
{
    /// <summary>
    /// Event names are matched without regard to case, and adding an event with an existing name
    /// replaces the old one.
    /// </summary>
    private readonly ConcurrentDictionary<string, DatabaseEvent> _events = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The gate serializes start and stop, so at most one capture is owned and the old one has
    /// ended before a new one begins.
    /// </summary>
    private readonly SemaphoreSlim _captureGate = new(1, 1);
    /// <summary>
    /// A null value means no capture is owned. _capture starts as a completed task, so awaiting it
    /// is harmless before the first capture.
    /// </summary>
    private CancellationTokenSource? _captureCts;
    private Task _capture = Task.CompletedTask;

    public string Name { get; }
    public RouteStatus Status { get; } = new RouteStatus(20);

    protected FfmpegInputRoute(string name)
    {
        Name = name;
    }

    /// <summary>"VIDEO_INPUT" or "AUDIO_INPUT", for logs.</summary>
    protected abstract string Kind { get; }
    protected abstract string Source { get; }
    protected abstract string DestinationTopic { get; }
    /// <summary>
    /// A null duration means the capture runs until it is stopped or ffmpeg ends.
    /// </summary>
    protected abstract IReadOnlyList<VideoCaptureAttempt> BuildAttempts(int? durationSeconds);
    /// <summary>
    /// Null means there is no startup deadline: an attempt waits for as long as ffmpeg runs.
    /// </summary>
    protected abstract TimeSpan? StartupTimeout { get; }

    /// <summary>Reads ffmpeg's stdout to its end, handing each complete message to <paramref name="publish"/>.</summary>
    protected abstract Task PumpAsync(Stream output, Action<byte[]> publish, CancellationToken cancellationToken);

    public Task StartAsync() => StartCaptureAsync(null, DestinationTopic);

    public async Task StopAsync()
    {
        await StopCaptureAsync().ConfigureAwait(false);
        // The route is marked disconnected even when no capture was running.
        Status.RecordDisconnected();
    }

    public void AddEvent(DatabaseEvent dbEvent)
    {
        if (dbEvent != null && !string.IsNullOrWhiteSpace(dbEvent.Name))
            _events[dbEvent.Name] = dbEvent;
    }

    public void RemoveEvent(string eventName) => _events.TryRemove(eventName, out _);

    public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

    public async Task TriggerAsync(string topic, string payload, string mappingName)
    {
        if (_events.ContainsKey(mappingName))
            await ExecuteEventAsync(mappingName, ParameterReplacer.CreateStandardParameters(payload, topic)).ConfigureAwait(false);
    }

    public async Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
    {
        if (!_events.TryGetValue(eventName, out var dbEvent))
            throw new ArgumentException($"Event '{eventName}' not found in {Kind} route '{Name}'.");

        // For example, a Query of "capture 5" splits into ["capture", "5"], giving command CAPTURE
        // and 5 seconds. A null or blank Query gives "", which falls to the default case and
        // throws.
        var parts = (dbEvent.Query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var command = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
        // A non-blank DestinationTopic on the event overrides the route's topic for this capture.
        var topic = string.IsNullOrWhiteSpace(dbEvent.DestinationTopic) ? DestinationTopic : dbEvent.DestinationTopic;
        switch (command)
        {
            case "START":
                await StartCaptureAsync(null, topic).ConfigureAwait(false);
                break;
            case "STOP":
                await StopCaptureAsync().ConfigureAwait(false);
                break;
            case "CAPTURE":
                // "CAPTURE", "CAPTURE 0" and "CAPTURE x" are all rejected before any running
                // capture is touched.
                if (parts.Length < 2 || !int.TryParse(parts[1], out var seconds) || seconds <= 0)
                    throw new ArgumentException($"Event '{eventName}' of {Kind} route '{Name}': CAPTURE needs a duration in seconds, e.g. CAPTURE 5.");
                await StartCaptureAsync(seconds, topic).ConfigureAwait(false);
                break;
            default:
                throw new ArgumentException($"Event '{eventName}' of {Kind} route '{Name}': unknown command '{dbEvent.Query}'. Use START, STOP or CAPTURE <seconds>.");
        }
    }

    /// <summary>
    /// Replaces any running capture with a new one. Throws when ffmpeg cannot be found; the capture
    /// itself runs in the background.
    /// </summary>
    private async Task StartCaptureAsync(int? durationSeconds, string topic)
    {
        // FFmpeg is resolved and the attempts are built before the gate is taken, so a missing
        // ffmpeg throws and the running capture keeps going.
        if (!FFmpegManager.TryResolveFFmpeg(out var ffmpeg))
            throw new InvalidOperationException("FFmpeg was not found. " + FFmpegManager.GetInstallationInstructions());
        var attempts = BuildAttempts(durationSeconds);

        await _captureGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCaptureCoreAsync().ConfigureAwait(false);
            // The lambda captures the local cts rather than the field, because
            // StopCaptureCoreAsync sets the field to null.
            var cts = new CancellationTokenSource();
            _captureCts = cts;
            Status.RecordConnecting();
            // Task.Run lets the caller return at once. Capture failures are reported through
            // Status and the log, not thrown.
            _capture = Task.Run(() => RunAttemptsAsync(ffmpeg, attempts, topic, cts.Token));
        }
        finally
        {
            _captureGate.Release();
        }
    }

    private async Task StopCaptureAsync()
    {
        await _captureGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCaptureCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _captureGate.Release();
        }
    }

    /// <summary>
    /// Callers must hold _captureGate. Clearing the field before Cancel makes a second stop return
    /// at once. Every fault of the old capture is swallowed, and the source is disposed only after
    /// the task has ended.
    /// </summary>
    private async Task StopCaptureCoreAsync()
    {
        var cts = _captureCts;
        if (cts == null)
            return;
        _captureCts = null;
        cts.Cancel();
        try { await _capture.ConfigureAwait(false); }
        catch { }
        cts.Dispose();
    }

    private async Task RunAttemptsAsync(string ffmpeg, IReadOnlyList<VideoCaptureAttempt> attempts, string topic, CancellationToken cancellationToken)
    {
        string lastError = "";
        foreach (var attempt in attempts)
        {
            // A cancellation between attempts ends the loop quietly, with no error recorded.
            if (cancellationToken.IsCancellationRequested)
                return;
            var (produced, error) = await RunOneAsync(ffmpeg, attempt, topic, cancellationToken).ConfigureAwait(false);
            // The first attempt that publishes anything ends the sequence. An attempt with no
            // output moves on to the next one and keeps its reason.
            if (produced || cancellationToken.IsCancellationRequested)
            {
                Status.RecordDisconnected();
                return;
            }
            lastError = error;
        }

        // This is reached only when no attempt produced output; only the last attempt's reason is
        // reported. An empty attempt list reports "" and 0 attempts.
        Status.RecordError(new InvalidOperationException(lastError));
        Status.RecordDisconnected();
        await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, Kind, $"Capture failed for route '{Name}'",
            $"Source {AudioInputFfmpeg.RedactSensitiveText(Source)} gave no output after {attempts.Count} attempt(s): {AudioInputFfmpeg.RedactSensitiveText(lastError)}").ConfigureAwait(false);
    }

    /// <summary>Runs one capture command: (true, "") when it produced output, else (false, the reason).</summary>
    private async Task<(bool Produced, string Error)> RunOneAsync(string ffmpeg, VideoCaptureAttempt attempt, string topic, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(ffmpeg)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each argument as it is, with no quoting or shell parsing.
        foreach (var argument in attempt.Arguments)
            startInfo.ArgumentList.Add(argument);

        using var process = new Process { StartInfo = startInfo };
        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            // A process that fails to start counts as a failed attempt, and the next attempt is
            // tried.
            return (false, $"{VideoInputFfmpeg.FormatForLog(ffmpeg, attempt.Arguments)} did not start: {ex.Message}");
        }

        // Stderr is drained alongside stdout. It uses CancellationToken.None so that its text can
        // still be read after a cancelled capture.
        var errorText = process.StandardError.ReadToEndAsync(CancellationToken.None);
        var firstOutput = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var pump = PumpAsync(process.StandardOutput.BaseStream, message =>
        {
            // Only the first message completes firstOutput, so Connected is recorded once per
            // attempt. Every message is still published and counted as a success.
            if (firstOutput.TrySetResult())
                Status.RecordConnected();
            StationRuntime.SendPublishOfTopic(topic, message, "route_" + Name, 0, false);
            Status.RecordSuccess();
        }, cancellationToken);

        // Cancellation kills the whole process tree; stdout then closes and the pump finishes.
        using var kill = cancellationToken.Register(() => Kill(process));
        if (StartupTimeout is { } startup)
        {
            var first = await Task.WhenAny(firstOutput.Task, pump, Task.Delay(startup, CancellationToken.None)).ConfigureAwait(false);
            // The kill happens only when the delay finished first and neither output has arrived
            // nor has the pump ended.
            if (first != firstOutput.Task && !firstOutput.Task.IsCompleted && !pump.IsCompleted)
                Kill(process);
        }

        // Cancellation and I/O errors from a killed process are the expected end of a pump; any
        // other exception leaves RunOneAsync.
        try { await pump.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        // The process is killed even if stdout ended on its own, so WaitForExitAsync cannot wait
        // on a lingering process.
        Kill(process);
        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);

        // Success means at least one message was published, whatever the exit code.
        if (firstOutput.Task.IsCompleted)
            return (true, "");
        var stderr = (await errorText.ConfigureAwait(false)).Trim();
        // The result reads "attempt '<label>' (<command>) exited with code N", followed by ":
        // <stderr>" or " and no output".
        return (false, $"attempt '{attempt.Label}' ({VideoInputFfmpeg.FormatForLog(ffmpeg, attempt.Arguments)}) exited with code {process.ExitCode}"
            + (stderr.Length > 0 ? ": " + stderr : " and no output"));
    }

    /// <summary>
    /// An InvalidOperationException, such as for a process that is no longer there to query or
    /// kill, is ignored.
    /// </summary>
    private static void Kill(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) { }
    }
}
