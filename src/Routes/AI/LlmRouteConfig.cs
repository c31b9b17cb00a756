/*
 * Builds an immutable LLM route configuration from the route's first LLM_CONFIG block, matched
 * case-insensitively. FromRoute reads the string settings, parses typed values with invariant
 * culture and fails fast with ArgumentException on bad input. It then hands provider, model, base
 * URL, key, API surface and reasoning effort to AgentProviderConfig, and Ollama sizing and timeout
 * values to OllamaRouteOptions. RawApiKey can be called first, and its result passed back into
 * FromRoute, so both use the same raw key.
 */
using TalroTix.Agents.Runtime;
using TalroTix.Agents.Runtime.Ollama;
using TalroTix.LOT;
using System.Globalization;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// Immutable LLM route configuration resolved from the LLM_CONFIG LOT block.
    /// Core model I/O budgets (temperature, max tokens, input/output prices) live here.
    /// </summary>
    public sealed record LlmRouteConfig(
        AgentProviderConfig Provider,
        double? Temperature,
        int MaxTokens,
        decimal? PriceInput,
        decimal? PriceOutput,
        string SystemPrompt,
        IReadOnlyList<string> McpRoutes)
    {
        /// <summary>
        /// Reads the raw (unresolved) API key straight from LLM_CONFIG settings.
        /// Deliberately does not apply the provider default.
        /// </summary>
        public static string? RawApiKey(RouteProvider route)
        {
            // Null route or null Configs gives null here instead of throwing, unlike FromRoute.
            var settings = route?.Configs?
                .FirstOrDefault(config => string.Equals(config.ConfigType, "LLM_CONFIG", StringComparison.OrdinalIgnoreCase))
                ?.Settings;

            // Reads the dictionary directly instead of going through Get, so
            // RouteHandler.GetResolvedSetting is never applied to this value.
            return settings != null && settings.TryGetValue("API_KEY", out var key) ? key : null;
        }

        /// <summary>
        /// Resolves the effective configuration from a parsed LLM route.
        /// Missing LLM_CONFIG block is treated as a hard configuration error.
        /// </summary>
        /// <param name="rawApiKey">
        /// Pre-fetched raw API key (see RawApiKey). When provided it is used verbatim instead of
        /// reading the key here.
        /// </param>
        public static LlmRouteConfig FromRoute(RouteProvider route, string? rawApiKey = null)
        {
            ArgumentNullException.ThrowIfNull(route);

            // A null Configs and a list with no LLM_CONFIG entry both end in the same
            // ArgumentException.
            var llm = route.Configs?.FirstOrDefault(config =>
                          string.Equals(config.ConfigType, "LLM_CONFIG", StringComparison.OrdinalIgnoreCase))
                      ?? throw new ArgumentException("Missing LLM_CONFIG block.", nameof(route));

            var settings = llm.Settings;
            // MODEL is the only mandatory key; every other key below has a default or stays null.
            var model = Required(settings, "MODEL");
            var provider = Get(settings, "PROVIDER", "ollama");
            var configuredBaseUrl = Get(settings, "BASE_URL", string.Empty);
            var configuredApiKey = Get(settings, "API_KEY", string.Empty);
            var configuredApiSurface = Get(settings, "API_SURFACE", "auto");
            var configuredReasoningEffort = Get(settings, "REASONING_EFFORT", string.Empty);
            var provided = AgentProviderConfig.Create(
                provider,
                model,
                AgentProviderConfig.ResolveBaseUrl(provider, configuredBaseUrl),
                configuredApiKey,
                configuredApiSurface,
                configuredReasoningEffort);

            // The API key comes in two forms: configuredApiKey went through Get, while
            // ApiKeySetting keeps the unresolved dictionary value, or the caller's rawApiKey when
            // one is given.
            var providerConfig = provided with
            {
                // rawApiKey is the pre-fetched raw LLM_CONFIG API_KEY; otherwise it is read here.
                ApiKeySetting = rawApiKey ?? (settings != null && settings.TryGetValue("API_KEY", out var rawKeyLocal) ? rawKeyLocal : null),
                Ollama = OllamaRouteOptions.Create(
                    GetNullableInt(settings, "CONTEXT_WINDOW"),
                    GetNullableInt(settings, "MAX_CONTEXT_WINDOW"),
                    GetNullableInt(settings, "FIRST_OUTPUT_TIMEOUT"),
                    GetNullableInt(settings, "IDLE_TIMEOUT"))
            };

            // An unset TEMPERATURE gives 0.7 when the provider is "ollama" in any casing, and null
            // for any other provider.
            var temperature = provider.Equals("ollama", StringComparison.OrdinalIgnoreCase)
                ? GetDouble(settings, "TEMPERATURE") ?? 0.7
                : GetDouble(settings, "TEMPERATURE");

            return new LlmRouteConfig(
                providerConfig,
                temperature,
                GetInt(settings, "MAX_TOKENS", 2048),
                GetDecimal(settings, "PRICE_INPUT"),
                GetDecimal(settings, "PRICE_OUTPUT"),
                Get(settings, "SYSTEM_PROMPT", string.Empty),
                GetList(settings, "MCP_ROUTES"));
        }

        /// <summary>
        /// Whitespace-only values count as missing, so a MODEL of "  " throws as well.
        /// </summary>
        private static string Required(Dictionary<string, string> settings, string key)
        {
            var value = Get(settings, key, string.Empty);
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException($"{key} is required.");
            return value;
        }

        /// <summary>
        /// Every typed reader below goes through this resolver, so they all see the same resolved
        /// string.
        /// </summary>
        private static string Get(Dictionary<string, string> settings, string key, string defaultValue)
            => RouteHandler.GetResolvedSetting(settings, key, defaultValue);

        /// <summary>
        /// A blank value gives the default, for example MAX_TOKENS unset gives 2048; text that is
        /// present but not an integer throws instead of falling back.
        /// </summary>
        private static int GetInt(Dictionary<string, string> settings, string key, int defaultValue)
        {
            var raw = Get(settings, key, string.Empty);
            if (string.IsNullOrWhiteSpace(raw))
                return defaultValue;
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                throw new ArgumentException($"{key} must be an integer, got '{raw}'.");
            return value;
        }

        /// <summary>
        /// Same parsing as GetInt, but returns null when the value is blank, so
        /// OllamaRouteOptions.Create can tell an unset value from an explicit one.
        /// </summary>
        private static int? GetNullableInt(Dictionary<string, string> settings, string key)
        {
            var raw = Get(settings, key, string.Empty);
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                throw new ArgumentException($"{key} must be an integer, got '{raw}'.");
            return value;
        }

        private static double? GetDouble(Dictionary<string, string> settings, string key)
        {
            var raw = Get(settings, key, string.Empty);
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            // NumberStyles.Float with InvariantCulture accepts "0.5" and "1e-3" on any machine
            // locale, but "0,5" fails because thousands separators are not allowed, so it throws.
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                throw new ArgumentException($"{key} must be a number, got '{raw}'.");
            return value;
        }

        private static decimal? GetDecimal(Dictionary<string, string> settings, string key)
        {
            var raw = Get(settings, key, string.Empty);
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            if (!decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                throw new ArgumentException($"{key} must be a number, got '{raw}'.");
            return value;
        }

        /// <summary>
        /// A blank value yields an empty list, never null.
        /// </summary>
        private static IReadOnlyList<string> GetList(Dictionary<string, string> settings, string key)
        {
            var raw = Get(settings, key, string.Empty);
            if (string.IsNullOrWhiteSpace(raw))
                return [];
            // Trimming runs before empty entries are dropped, so "a, ,b," gives ["a", "b"].
            return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }
}
