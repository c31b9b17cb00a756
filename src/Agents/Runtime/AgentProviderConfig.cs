using TalroTix.Agents.Runtime.Ollama;

namespace TalroTix.Agents.Runtime;

public sealed class UnknownProviderException : Exception
{
    public UnknownProviderException(string provider)
        : base("Unknown agent provider '" + provider + "'. Supported: anthropic, openai, gemini, ollama, compatible.")
    {
    }
}

/// <summary>The model backend settings: the provider, its model, base URL, key and wire surface,
/// its reasoning effort, the settings key the route was enabled by, and the options of an
/// on-premise Ollama route.</summary>
public sealed record AgentProviderConfig(
    string Provider,
    string Model,
    string BaseUrl,
    string ApiKey,
    string ApiSurface)
{
    /// <summary>
    /// Provider names are lower-cased before lookup, so "OpenAI" is accepted as "openai".
    /// </summary>
    private static readonly HashSet<string> KnownProviders = new(StringComparer.Ordinal)
    {
        "anthropic",
        "openai",
        "gemini",
        "ollama",
        "compatible"
    };

    /// <summary>Matched ordinally; values are lower-cased before the lookup so case alone never
    /// misses the known list.</summary>
    private static readonly HashSet<string> KnownSurfaces = new(StringComparer.Ordinal)
    {
        "auto",
        "responses",
        "chat_completions"
    };

    /// <summary>The accepted reasoning effort values.</summary>
    private static readonly HashSet<string> KnownReasoningEfforts = new(StringComparer.Ordinal)
    {
        "none",
        "low",
        "medium",
        "high",
        "extra_high"
    };

    /// <summary>The normalized reasoning effort, or null when none was given.</summary>
    public string? ReasoningEffort { get; init; }

    /// <summary>The settings key this route was enabled by (null when none), kept so a later
    /// re-enable can tell an unchanged key from a changed one.</summary>
    public string? ApiKeySetting { get; init; }

    /// <summary>The on-premise engine settings of the route, null for a cloud provider.</summary>
    public OllamaRouteOptions? Ollama { get; init; }

    /// <summary>Validates the provider, the wire surface, and the reasoning effort and returns the
    /// normalized configuration. <paramref name="model"/> is required; an empty
    /// <paramref name="apiSurface"/> means "auto"; <paramref name="reasoningEffort"/> is optional.
    /// A null base URL or key becomes empty.</summary>
    public static AgentProviderConfig Create(
        string provider,
        string model,
        string baseUrl,
        string apiKey,
        string apiSurface,
        string? reasoningEffort = null)
    {
        // A null provider is reported as "(null)" in the exception rather than an empty name.
        var normalizedProvider = (provider ?? string.Empty).ToLowerInvariant();
        if (!KnownProviders.Contains(normalizedProvider))
        {
            throw new UnknownProviderException(provider ?? "(null)");
        }

        // Whitespace-only counts as empty and becomes "auto"; the value is not trimmed, so " auto
        // " fails.
        var normalizedSurface = string.IsNullOrWhiteSpace(apiSurface)
            ? "auto"
            : apiSurface.ToLowerInvariant();
        if (!KnownSurfaces.Contains(normalizedSurface))
        {
            throw new ArgumentException(
                $"Unknown API_SURFACE '{apiSurface}'. Supported: auto, responses, chat_completions.", nameof(apiSurface));
        }

        // Checked after the provider and surface, so a bad provider is reported before a missing
        // model.
        if (string.IsNullOrWhiteSpace(model))
        {
            throw new ArgumentException("MODEL is required.", nameof(model));
        }

        // Validated like API_SURFACE so a typo fails at configuration time, and normalized so a
        // value of any case round-trips to the canonical spelling.
        string? resolvedReasoning = null;
        if (!string.IsNullOrWhiteSpace(reasoningEffort))
        {
            // Not trimmed, so surrounding spaces make an otherwise known value fail.
            resolvedReasoning = reasoningEffort.ToLowerInvariant();
            if (!KnownReasoningEfforts.Contains(resolvedReasoning))
            {
                throw new ArgumentException(
                    $"Unknown REASONING_EFFORT '{reasoningEffort}'. Supported: none, low, medium, high, extra_high.",
                    nameof(reasoningEffort));
            }
        }

        // The model and key are kept as given, with no trimming or case change.
        return new AgentProviderConfig(normalizedProvider, model, baseUrl ?? string.Empty, apiKey ?? string.Empty, normalizedSurface)
        {
            ReasoningEffort = resolvedReasoning
        };
    }

    /// <summary>A configured base URL always wins. Hosted providers keep an empty default so the
    /// model clients own that fallback; the on-premise provider defaults to its local
    /// address.</summary>
    public static string ResolveBaseUrl(string provider, string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // Returned as given, without trimming or validation.
            return configured;
        }

        // Compared case-insensitively, so the raw provider name works before normalization.
        return provider.Equals("ollama", StringComparison.OrdinalIgnoreCase)
            ? "http://localhost:11434"
            : string.Empty;
    }
}
