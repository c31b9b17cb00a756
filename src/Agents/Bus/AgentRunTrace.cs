using System.Threading;

namespace TalroTix.Agents.Bus;

/// <summary>
/// Traza de un run del runtime: publica <c>run_start</c> al arrancar y
/// <c>run_end</c> al cerrar — una sola vez, por más que un run muera por varios caminos —
/// con lo que el chat acumuló en <see cref="Usage"/>.
/// </summary>
internal sealed class AgentRunTrace
{
    /// <summary>
    /// El chat del run acumula ahí sus tokens.
    /// </summary>
    public AgentTaskUsage Usage { get; } = new();

    private readonly AgentTaskPublisher _publisher;
    private readonly string _agent;
    private readonly AgentEnvelope _envelope;
    private readonly System.Func<string, AgentPricing?> _pricing;
    private readonly long _started = System.Diagnostics.Stopwatch.GetTimestamp();
    private int _ended;

    private readonly AgentMetrics? _metrics;

    private AgentRunTrace(AgentTaskPublisher publisher, string agent, AgentEnvelope envelope, System.Func<string, AgentPricing?> pricing, AgentMetrics? metrics)
    {
        _publisher = publisher;
        _agent = agent;
        _envelope = envelope;
        _pricing = pricing;
        _metrics = metrics;
    }

    /// <summary>Abre la traza: publica <c>run_start</c> y devuelve el handle del cierre.</summary>
    public static AgentRunTrace Start(AgentTaskPublisher publisher, string agent, AgentEnvelope envelope, System.Func<string, AgentPricing?> pricing, AgentMetrics? metrics = null)
    {
        var trace = new AgentRunTrace(publisher, agent, envelope, pricing, metrics);
        // run_start is published before the trace is returned, so a caller that gets a trace
        // always has a matching start event.
        publisher.Stream(agent, envelope.TaskId, AgentStreamEvents.RunStart(envelope, agent));
        return trace;
    }

    /// <summary>
    /// Cierra la traza con <paramref name="status"/>. Idempotente: solo la primera llamada
    /// publica <c>run_end</c>.
    /// </summary>
    public void End(string status)
    {
        // Exchange makes End race-safe. Concurrent calls from several failure paths publish
        // run_end and record metrics only once.
        if (System.Threading.Interlocked.Exchange(ref _ended, 1) == 1)
            return;

        var tokensIn = Usage.TokensIn;
        var tokensOut = Usage.TokensOut;
        // The price is looked up at the end of the run, not at the start. A null pricing result
        // gives a null cost.
        var cost = _pricing(_agent)?.Cost(tokensIn, tokensOut);
        // Stopwatch timestamps are monotonic, so wall-clock changes during the run do not skew the
        // latency.
        var elapsedMs = (long)System.Diagnostics.Stopwatch.GetElapsedTime(_started).TotalMilliseconds;
        _publisher.Stream(_agent, _envelope.TaskId, AgentStreamEvents.RunEnd(_envelope, _agent, status, tokensIn, tokensOut, cost, elapsedMs));
        // El MISMO resultado que `run_end`: una sola medición del run.
        _metrics?.Record(_agent, status, tokensIn, tokensOut, cost, elapsedMs);
    }
}
