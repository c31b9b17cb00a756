namespace TalroTix.Agents.Runtime.Ollama;

/// <summary>
/// The on-premise engine settings of an LLM connector (CONTEXT_WINDOW, MAX_CONTEXT_WINDOW,
/// FIRST_OUTPUT_TIMEOUT, IDLE_TIMEOUT). Timeouts are in seconds; 0 turns one off.
/// </summary>
/// <param name="ContextWindow">Fixed num_ctx in tokens; null = sized from each prompt.</param>
/// <param name="MaxContextWindow">Largest num_ctx picked when sizing from the prompt.</param>
/// <param name="FirstOutputTimeout">Longest wait for the first streamed output; null = off.</param>
/// <param name="IdleTimeout">Longest gap between streamed chunks; null = off.</param>
public sealed record OllamaRouteOptions(
    int? ContextWindow,
    int MaxContextWindow,
    TimeSpan? FirstOutputTimeout,
    TimeSpan? IdleTimeout)
{
    public const int DefaultMaxContextWindow = 32768;
    public const int DefaultFirstOutputTimeoutSeconds = 120;
    public const int DefaultIdleTimeoutSeconds = 60;

    /// <summary>Validates the settings and applies the defaults of the unset ones.</summary>
    public static OllamaRouteOptions Create(int? contextWindow, int? maxContextWindow, int? firstOutputTimeout, int? idleTimeout)
    {
        if (contextWindow is <= 0)
            throw new ArgumentException($"CONTEXT_WINDOW must be positive, got {contextWindow}.");
        if (maxContextWindow is <= 0)
            throw new ArgumentException($"MAX_CONTEXT_WINDOW must be positive, got {maxContextWindow}.");
        if (firstOutputTimeout is < 0)
            throw new ArgumentException($"FIRST_OUTPUT_TIMEOUT must not be negative, got {firstOutputTimeout}.");
        if (idleTimeout is < 0)
            throw new ArgumentException($"IDLE_TIMEOUT must not be negative, got {idleTimeout}.");

        var first = firstOutputTimeout ?? DefaultFirstOutputTimeoutSeconds;
        var idle = idleTimeout ?? DefaultIdleTimeoutSeconds;
        return new OllamaRouteOptions(
            contextWindow,
            maxContextWindow ?? DefaultMaxContextWindow,
            first == 0 ? null : TimeSpan.FromSeconds(first),
            idle == 0 ? null : TimeSpan.FromSeconds(idle));
    }
}
