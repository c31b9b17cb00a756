using TalroTix.Agents.Bindings;
using TalroTix.Agents.Runtime.Ollama;

namespace TalroTix.Agents.Runtime;

/// <summary>
/// The shape of one agent's model connection: the provider, its model, the endpoint and its key.
/// </summary>
/// <param name="Provider">Lower-case provider name from <see cref="ProviderCatalog" />.</param>
/// <param name="Model">The model to request, for example <c>claude-sonnet-4-6</c>.</param>
/// <param name="BaseUrl">
/// The endpoint root, including any version path, for example <c>https://api.openai.com/v1</c>.
/// Empty means the provider's own default.
/// </param>
/// <param name="ApiKey">
/// The credential. Always sent as a <c>Bearer</c> header, which every supported provider and every
/// reasonable gateway accepts.
/// </param>
/// <param name="ApiSurface">
/// <c>Auto</c>, <c>responses</c> or <c>chat_completions</c>. Only meaningful for OpenAI: the newer Responses
/// surface with its native web-search tool, or the wire shape every compatible server speaks.
/// </param>
public sealed record AgentProviderConfig(
    string Provider,
    string Model,
    string BaseUrl,
    string ApiKey,
    string ApiSurface)
{
    /// <summary>
    /// Compared ordinally, so callers must lower-case before lookup; Create does this with
    /// ToLowerInvariant.
    /// </summary>
    private static readonly HashSet<string> KnownProviders = new(StringComparer.Ordinal)
        { "anthropic", "openai", "ollama", "compatible" };

    private static readonly HashSet<string> KnownSurfaces = new(StringComparer.Ordinal)
        { "auto", "responses", "chat_completions" };

    private static readonly HashSet<string> KnownReasoningEfforts = new(StringComparer.Ordinal)
        { "none", "low", "medium", "high", "extra_high" };

    /// <summary>
    /// How hard the model thinks before answering, for the providers that expose such a dial:
    /// <c>none</c>, <c>low</c>, <c>medium</c>, <c>high</c> or <c>extra_high</c>. Empty leaves that to the
    /// provider's default. Some Claude models that predate adaptive thinking reject an explicit effort, so this is
    /// opt-in rather than defaulted.
    /// </summary>
    public string? ReasoningEffort { get; init; }

    /// <summary>
    /// The setting name the credential is read from when no process environment variable carries it; reported by
    /// <c>--validate</c> and <c>--config-check</c> when it is missing. Empty means it is set via
    /// <c>AGENT__ApiKey</c> like every other runtime setting.
    /// </summary>
    public string? ApiKeySetting { get; init; }

    /// <summary>Ollama local-vs-integrated routing. Empty when this agent does not use Ollama.</summary>
    public OllamaRouteOptions? Ollama { get; init; }

    /// <summary>
    /// Builds a config, validating the provider and surface names at the edge rather than letting a typo degrade
    /// into a confusing failure on the first model call. A blank base URL is accepted here and resolved by the
    /// caller, because the default depends on the provider.
    /// </summary>
    public static AgentProviderConfig Create(
        string? provider, string? model, string? baseUrl, string? apiKey, string? apiSurface,
        string? reasoningEffort = null)
    {
        // Lower-cased before the lookup, so "OpenAI" and "openai" both pass and the stored name is
        // always lower-case. A null provider becomes empty and is rejected below.
        var normalized = (provider ?? string.Empty).ToLowerInvariant();
        if (!KnownProviders.Contains(normalized))
        {
            // The exception carries the caller's original spelling, or "(null)", so the message
            // shows what was actually configured.
            throw new UnknownProviderException(provider ?? "(null)");
        }

        // A blank or whitespace surface defaults to "auto" rather than failing, so only a
        // non-blank unknown value is an error.
        var surface = string.IsNullOrWhiteSpace(apiSurface) ? "auto" : apiSurface.ToLowerInvariant();
        if (!KnownSurfaces.Contains(surface))
        {
            throw new ArgumentException(
                $"Unknown API_SURFACE '{apiSurface}'. Supported: auto, responses, chat_completions.",
                nameof(apiSurface));
        }

        // Checked after provider and surface, so a config with several faults reports the provider
        // first.
        if (string.IsNullOrWhiteSpace(model))
        {
            throw new ArgumentException("MODEL is required.", nameof(model));
        }

        // Stays null when no effort is given, which leaves the provider's own default in force
        // rather than sending "none".
        string? effort = null;
        if (!string.IsNullOrWhiteSpace(reasoningEffort))
        {
            effort = reasoningEffort.ToLowerInvariant();
            if (!KnownReasoningEfforts.Contains(effort))
            {
                throw new ArgumentException(
                    $"Unknown REASONING_EFFORT '{reasoningEffort}'. Supported: none, low, medium, high, extra_high.",
                    nameof(reasoningEffort));
            }
        }

        // Null base URL and key become empty strings, so later code never has to null-check them;
        // resolving the default URL is left to ResolveBaseUrl.
        return new AgentProviderConfig(normalized, model, baseUrl ?? string.Empty, apiKey ?? string.Empty, surface)
        {
            ReasoningEffort = effort,
        };
    }

    /// <summary>Resolves the endpoint: an explicit base URL wins, then Ollama's local daemon, otherwise nothing.</summary>
    public static string ResolveBaseUrl(string provider, string? configured)
    {
        // Whitespace-only counts as unset, so " " falls through to the provider default instead of
        // being used as a URL.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }

        // Case-insensitive here, unlike Create, so a provider name that was never normalised still
        // matches.
        return provider.Equals("ollama", StringComparison.OrdinalIgnoreCase)
            ? "http://localhost:11434"
            : string.Empty;
    }
}
