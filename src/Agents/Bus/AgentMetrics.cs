using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Serilog;

namespace TalroTix.Agents.Bus;

/// <summary>
/// Rollups de rendimiento por agente. Acumula el resultado de cada run en
/// un ring de muestras sobre 24h y publica el resumen retained a `$ai/agent/{name}/metrics`
/// con throttle de 10s: 100 agentes activos no generan 100 publishes por minuto.
/// Process-wide y no persistido: un reinicio vacía los contadores. Thread-safe.
/// </summary>
public sealed class AgentMetrics
{
    /// <summary>Un agente no publica el rollup más de una vez cada este intervalo.</summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan Hour = TimeSpan.FromHours(1);
    private static readonly TimeSpan Day = TimeSpan.FromDays(1);

    /// <summary>Tope de muestras por agente; por encima se descartan las más antiguas.</summary>
    public const int MaxSamples = 10_000;

    /// <summary>Instancia del proceso.</summary>
    public static AgentMetrics Shared { get; } = new();

    private readonly System.Action<string, string, string> _publishRetained;
    private readonly System.Func<System.DateTime> _now;
    private readonly object _gate = new();
    private readonly Dictionary<string, Agent> _agents = new(System.StringComparer.Ordinal);

    /// <summary>Tareas en vuelo de un agente, para el `inFlight` del rollup actual.</summary>
    public System.Func<string, int> InFlight { get; set; } = _ => 0;

    /// <summary>Aprobaciones pendientes, para el rollup.</summary>
    public System.Func<string, int> PendingApprovals { get; set; } = _ => 0;

    public AgentMetrics(System.Action<string, string, string>? publishRetained = null, System.Func<System.DateTime>? now = null)
    {
        // Tests can inject the publisher and the clock. The defaults go to the station runtime and
        // UTC.
        _publishRetained = publishRetained ?? PublishRetainedThroughStation;
        _now = now ?? (() => System.DateTime.UtcNow);
    }

    /// <summary>
    /// Registra el resultado de un run y publica el rollup (con throttle). <paramref name="status"/>
    /// sigue el vocabulario de la action: "done" y "handed_off" cuentan como éxito, el resto
    /// como error.
    /// </summary>
    public void Record(string agent, string status, long tokensIn, long tokensOut, decimal? cost, long latencyMs)
    {
        // Any status other than these two counts as an error, including null or unknown values and
        // a difference only in case.
        var isError = !string.Equals(status, "done", System.StringComparison.Ordinal)
                      && !string.Equals(status, "handed_off", System.StringComparison.Ordinal);
        lock (_gate)
        {
            var entry = EntryLocked(agent);
            entry.Samples.Enqueue(new Sample(_now(), isError, tokensIn, tokensOut, cost, latencyMs));
            // The cap holds even within 24h. A busy agent loses its oldest runs first, and its 24h
            // counts then cover fewer runs.
            while (entry.Samples.Count > MaxSamples)
                entry.Samples.Dequeue();
        }

        // Touch runs outside the lock, because Publish and the broker callback take the lock
        // themselves.
        Touch(agent);
    }

    /// <summary>
    /// Publica el rollup como mucho una vez cada <see cref="MinInterval"/> por agente. Si toca
    /// antes, programa UN publish diferido (los runs intermedios no necesitan el suyo: ese
    /// publish lee el rollup entero a ese momento).
    /// </summary>
    public void Touch(string agent)
    {
        System.TimeSpan wait;
        lock (_gate)
        {
            var entry = EntryLocked(agent);
            // Only one deferred publish per agent. Later touches return here, because that publish
            // reads the whole rollup when it fires.
            if (entry.Scheduled)
                return;

            // LastPublishUtc starts at DateTime.MinValue, so an agent's first touch publishes at
            // once. A publish 3s ago gives wait = 7s, one deferred publish.
            wait = entry.LastPublishUtc + MinInterval - _now();
            if (wait > System.TimeSpan.Zero)
                entry.Scheduled = true;
        }

        if (wait > System.TimeSpan.Zero)
            _ = PublishLaterAsync(agent, wait);
        else
            Publish(agent);
    }

    private async System.Threading.Tasks.Task PublishLaterAsync(string agent, System.TimeSpan wait)
    {
        try
        {
            await System.Threading.Tasks.Task.Delay(wait).ConfigureAwait(false);
        }
        finally
        {
            // Scheduled is cleared even if the delay throws, so the agent is never stuck without a
            // future publish.
            lock (_gate)
            {
                if (_agents.TryGetValue(agent, out var entry))
                    entry.Scheduled = false;
            }
        }

        // Publish reads the entry again here. If the agent was removed during the delay, nothing
        // is published.
        Publish(agent);
    }

    /// <summary>Borra entrada y rollup retained.</summary>
    public void Remove(string agent)
    {
        // The lock is not held across the broker call. An empty payload is sent even for an agent
        // that was never recorded.
        lock (_gate)
            _agents.Remove(agent);

        // Vaciar el rollup retained borra el retained del Store.
        _publishRetained(agent, AgentTopics.Metrics(agent), string.Empty);
    }

    /// <summary>
    /// Rollup actual en JSON; null si el agente no tiene entrada.
    /// </summary>
    public string? Snapshot(string agent)
    {
        lock (_gate)
        {
            if (!_agents.TryGetValue(agent, out var entry))
                return null;

            // Los runs viejos se recortan también en lectura: la ventana es exacta, no
            // hasta el siguiente publish.
            var now = _now();
            // Samples are queued in arrival order, so the oldest is at the head. Trimming stops at
            // the first sample still within 24h.
            while (entry.Samples.Count > 0 && now - entry.Samples.Peek().AtUtc > Day)
                entry.Samples.Dequeue();

            // Both windows are computed from one copy, so 1h is always a subset of 24h within the
            // same payload.
            var window = entry.Samples.ToArray();
            return JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["v"] = 1,
                ["agent"] = agent,
                ["ts"] = now.ToString("O", CultureInfo.InvariantCulture),
                ["1h"] = Window(window, now - Hour),
                ["24h"] = Window(window, now - Day),
                ["inFlight"] = InFlight(agent),
                ["pendingApprovals"] = PendingApprovals(agent),
            });
        }
    }

    private void Publish(string agent)
    {
        string? payload;
        lock (_gate)
        {
            if (!_agents.TryGetValue(agent, out var entry))
                return;
            // The timestamp is set before the snapshot and outside its lock. The throttle counts
            // from the publish attempt, even when the payload later turns out null.
            entry.LastPublishUtc = _now();
        }

        // Snapshot takes the lock again; the lock is not held across the broker call.
        payload = Snapshot(agent);
        if (payload is not null)
            _publishRetained(agent, AgentTopics.Metrics(agent), payload);
    }

    private static Dictionary<string, object?> Window(Sample[] samples, System.DateTime since)
    {
        long runs = 0, errors = 0, tokensIn = 0, tokensOut = 0;
        decimal cost = 0;
        // Tracked apart from cost, so a run priced at exactly 0 still makes "cost" appear.
        var anyCost = false;
        var latencies = new List<long>();
        foreach (var sample in samples)
        {
            // Samples older than since are skipped. A sample exactly at since counts.
            if (sample.AtUtc < since)
                continue;
            runs++;
            if (sample.Error) errors++;
            tokensIn += sample.TokensIn;
            tokensOut += sample.TokensOut;
            if (sample.Cost is { } c)
            {
                cost += c;
                anyCost = true;
            }
            latencies.Add(sample.LatencyMs);
        }

        latencies.Sort();
        var result = new Dictionary<string, object?>
        {
            ["runs"] = runs,
            ["errors"] = errors,
            ["tokensIn"] = tokensIn,
            ["tokensOut"] = tokensOut,
            // Mediana y p95 con nearest-rank; 0 si la ventana no tiene runs.
            ["latencyP50Ms"] = Percentile(latencies, 0.50),
            ["latencyP95Ms"] = Percentile(latencies, 0.95),
        };
        // "cost" solo si algún run tenía precio: ausente = sin pricing configurado, no 0 €.
        if (anyCost)
            result["cost"] = cost;
        return result;
    }

    /// <summary>Nearest-rank sobre una lista ya ordenada; 0 si está vacía.</summary>
    internal static long Percentile(List<long> sorted, double fraction)
    {
        if (sorted.Count == 0)
            return 0;
        // Nearest-rank: for 20 sorted values, p95 takes rank ceil(0.95*20)=19, index 18. The clamp
        // keeps rank 0 (fraction 0) at the first element.
        var rank = (int)System.Math.Ceiling(fraction * sorted.Count);
        return sorted[System.Math.Clamp(rank, 1, sorted.Count) - 1];
    }

    private Agent EntryLocked(string agent)
    {
        if (!_agents.TryGetValue(agent, out var entry))
        {
            entry = new Agent();
            _agents[agent] = entry;
        }
        return entry;
    }

    private static void PublishRetainedThroughStation(string agent, string topic, string payload)
    {
        try
        {
            // Enfila un PUBLISH retenido sin handle de sesión. QoS 0 basta: es un rollup
            // que el siguiente publish reemplaza entero.
            TalroTix.Station.StationRuntime.SendPublishOfTopic(topic, payload, MqttAgentStreamPublisher.ClientIdFor(agent), qos: 0, retain: true);
        }
        catch (System.Exception e)
        {
            // Publish failures are logged and swallowed so that recording a run never throws to
            // the caller.
            Log.Warning(e, "Failed to publish agent metrics to {Topic}", topic);
        }
    }

    private readonly record struct Sample(System.DateTime AtUtc, bool Error, long TokensIn, long TokensOut, decimal? Cost, long LatencyMs);

    private sealed class Agent
    {
        public Queue<Sample> Samples { get; } = new();
        /// <summary>
        /// MinValue makes the first wait negative, so the first publish is immediate.
        /// </summary>
        public System.DateTime LastPublishUtc { get; set; } = System.DateTime.MinValue;
        public bool Scheduled { get; set; }
    }
}
