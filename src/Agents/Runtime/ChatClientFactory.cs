#pragma warning disable OPENAI001 // the Responses client is marked for evaluation in OpenAI 2.x
using System.ClientModel;
using Microsoft.Extensions.AI;
using OpenAI;
using OpenAI.Chat;
using OpenAI.Responses;
using TalroTix.Routes;

namespace TalroTix.Agents.Runtime;

/// <summary>
/// Builds the chat client of one LLM connector from its provider settings. openai and compatible
/// (and ollama, through its OpenAI-compatible endpoint) are served by the OpenAI client; the
/// client is wrapped so an unreachable server is named and backed off, and the connector's
/// output ceiling and reasoning effort are the defaults of every call.
/// </summary>
public static class ChatClientFactory
{
    /// <summary>The key a keyless server (ollama, a local compatible server) is sent; such servers ignore it.</summary>
    private const string NoKey = "no-key";

    public static IChatClient Create(AgentProviderConfig provider, int maxTokens)
    {
        ArgumentNullException.ThrowIfNull(provider);

        var name = (provider.Provider ?? string.Empty).ToLowerInvariant();
        var apiKey = ResolveApiKey(provider);
        IChatClient inner;
        string server;
        switch (name)
        {
            case "openai":
                if (string.IsNullOrEmpty(apiKey))
                    throw new ApiKeyUnavailableException("The openai connector has no API_KEY (or its ENV:/SECRET: reference is empty).");
                server = string.IsNullOrWhiteSpace(provider.BaseUrl) ? "openai" : provider.BaseUrl;
                inner = OpenAiClient(provider, apiKey, EndpointOrNull(provider.BaseUrl), useResponses: provider.ApiSurface != "chat_completions");
                break;

            case "compatible":
                if (string.IsNullOrWhiteSpace(provider.BaseUrl))
                    throw new ArgumentException("PROVIDER compatible needs BASE_URL (the server's OpenAI-compatible /v1 address).");
                server = provider.BaseUrl;
                // A compatible server is assumed to speak chat completions unless told otherwise.
                inner = OpenAiClient(provider, string.IsNullOrEmpty(apiKey) ? NoKey : apiKey, EndpointOrNull(provider.BaseUrl),
                    useResponses: provider.ApiSurface == "responses");
                break;

            case "ollama":
                server = AgentProviderConfig.ResolveBaseUrl("ollama", provider.BaseUrl);
                inner = OpenAiClient(provider, string.IsNullOrEmpty(apiKey) ? NoKey : apiKey, OllamaEndpoint(server),
                    useResponses: provider.ApiSurface == "responses");
                break;

            case "anthropic":
            case "gemini":
                throw new NotSupportedException(
                    $"PROVIDER {name} has no client in this build; use PROVIDER openai or compatible (an OpenAI-compatible endpoint).");

            default:
                throw new UnknownProviderException(provider.Provider ?? "(null)");
        }

        var effort = ReasoningEffortOf(provider.ReasoningEffort);
        return new LlmReachabilityChatClient(inner, server)
            .AsBuilder()
            .ConfigureOptions(options =>
            {
                // Values a call sets win; the connector's fill only the unset ones.
                options.MaxOutputTokens ??= maxTokens > 0 ? maxTokens : null;
                if (effort is { } level && options.Reasoning is null)
                {
                    options.Reasoning = new ReasoningOptions { Effort = level };
                }
            })
            .Build();
    }

    /// <summary>The key as of now: an ENV:/SECRET: reference is resolved on every build, so a
    /// rotated key is picked up when the reloadable client rebuilds.</summary>
    private static string ResolveApiKey(AgentProviderConfig provider)
    {
        if (RouteHandler.IsCredentialReference(provider.ApiKeySetting))
        {
            return RouteHandler.ResolveConfigValue(provider.ApiKeySetting) ?? string.Empty;
        }

        return provider.ApiKey ?? string.Empty;
    }

    private static IChatClient OpenAiClient(AgentProviderConfig provider, string apiKey, Uri? endpoint, bool useResponses)
    {
        var credential = new ApiKeyCredential(apiKey);
        if (useResponses)
        {
            var options = new ResponsesClientOptions();
            if (endpoint is not null) options.Endpoint = endpoint;
            return new ResponsesClient(credential, options).AsIChatClient(provider.Model);
        }

        var clientOptions = new OpenAIClientOptions();
        if (endpoint is not null) clientOptions.Endpoint = endpoint;
        return new OpenAIClient(credential, clientOptions).GetChatClient(provider.Model).AsIChatClient();
    }

    private static Uri? EndpointOrNull(string? baseUrl)
        => string.IsNullOrWhiteSpace(baseUrl) ? null : new Uri(baseUrl, UriKind.Absolute);

    /// <summary>The OpenAI-compatible address of an Ollama server: its base address plus /v1.</summary>
    private static Uri OllamaEndpoint(string baseUrl)
    {
        var trimmed = baseUrl.TrimEnd('/');
        return new Uri(trimmed.EndsWith("/v1", StringComparison.OrdinalIgnoreCase) ? trimmed : trimmed + "/v1", UriKind.Absolute);
    }

    private static ReasoningEffort? ReasoningEffortOf(string? effort) => effort switch
    {
        "none" => ReasoningEffort.None,
        "low" => ReasoningEffort.Low,
        "medium" => ReasoningEffort.Medium,
        "high" => ReasoningEffort.High,
        "extra_high" => ReasoningEffort.ExtraHigh,
        _ => null,
    };
}
