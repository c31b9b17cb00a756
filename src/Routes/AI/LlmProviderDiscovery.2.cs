/*
 * Probes four LLM backends (a local server reached by URL, and three hosted APIs reached with
 * keys) and reports each one's reachability and sorted model list. DiscoverProviders settles each
 * backend's URL or key from its argument, then from secrets or environment, and calls the four
 * probes one after another. Each probe returns its own JSON object with "base_url", "reachable",
 * and either "error" or "model_count" plus "models". The combined, timestamped snapshot is both
 * published as a retained message and returned as the command's message text. The probes share no
 * state, and each builds and disposes its own HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.Commands;
using TalroTix.Station;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// Probes each LLM provider backend for reachability and fresh model lists,
    /// then publishes a single normalized snapshot to a control topic. Runs only
    /// when called; nothing is cached between calls.
    /// </summary>
    public static class LlmProviderDiscovery
    {
        /// <summary>
        /// Per-request limit for each probe's GET, which also covers reading the body. The probes
        /// run in sequence, so a call where all four backends hang waits roughly 32 seconds.
        /// </summary>
        private const int TimeoutSeconds = 8;

        /// <summary>
        /// Values found in the argument take priority over the environment. An empty string counts
        /// as set, so {"openaiKey":""} skips the secret lookup and that probe reports "not
        /// configured". A JSON null value also reads back as an empty string.
        /// </summary>
        public static CommandResult DiscoverProviders(string argument)
        {
            var result = new CommandResult();

            string ollamaUrl = null;
            string openaiKey = null;
            string mistralKey = null;
            string anthropicKey = null;
            if (!string.IsNullOrWhiteSpace(argument))
            {
                try
                {
                    var options = JObject.Parse(argument);
                    ollamaUrl = options["ollamaUrl"]?.ToString();
                    openaiKey = options["openaiKey"]?.ToString();
                    mistralKey = options["mistralKey"]?.ToString();
                    anthropicKey = options["anthropicKey"]?.ToString();
                }
                catch
                {
                    // A bare string arg is a URL override for the local ollama backend.
                    ollamaUrl = argument.Trim();
                }
            }

            // Keys are looked up in the secret store first, then in environment variables, then
            // default to "". An empty key makes its probe return an error without sending any
            // request.
            if (ollamaUrl == null)
                ollamaUrl = EnvManager.GetEnv("OLLAMA_HOST") ?? "http://localhost:11434";
            if (openaiKey == null)
                openaiKey = EnvManager.GetSecret("OPENAI_API_KEY") ?? EnvManager.GetEnv("OPENAI_API_KEY") ?? "";
            if (mistralKey == null)
                mistralKey = EnvManager.GetSecret("MISTRAL_API_KEY") ?? EnvManager.GetEnv("MISTRAL_API_KEY") ?? "";
            if (anthropicKey == null)
                anthropicKey = EnvManager.GetSecret("ANTHROPIC_API_KEY") ?? EnvManager.GetEnv("ANTHROPIC_API_KEY") ?? "";

            // Each probe catches its own failures and returns a status object, so one unreachable
            // backend never stops the others from being probed.
            var providers = new JObject
            {
                ["ollama"] = ProbeOllama(ollamaUrl),
                ["openai"] = ProbeOpenAI(openaiKey),
                ["mistral"] = ProbeMistral(mistralKey),
                ["anthropic"] = ProbeAnthropic(anthropicKey)
            };

            // UTC time with millisecond precision, followed by a literal Z.
            var snapshot = new JObject
            {
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                ["providers"] = providers
            };
            // The same indented text is both published and returned, so callers and topic
            // subscribers see identical content.
            var snapshotJson = snapshot.ToString(Formatting.Indented);

            // Retained publish on the control topic; reachable is explicit per
            // backend so a stale retained snapshot still reads correctly.
            StationRuntime.SendPublishOfTopic("$SYS/Calrorel/AI/Providers", snapshotJson, "DanaKovac", 0, true);

            // Success is true even when every backend is unreachable; per-backend outcomes live
            // only inside the snapshot.
            result.Success = true;
            result.Message = snapshotJson;
            return result;
        }

        private static JObject ProbeOllama(string baseUrl)
        {
            var provider = new JObject { ["base_url"] = baseUrl };
            try
            {
                using var client = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
                var response = client.GetAsync("/api/tags").GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    provider["reachable"] = false;
                    // A non-success status keeps the numeric code only, for example "HTTP 404";
                    // the response body is not read.
                    provider["error"] = $"HTTP {(int)response.StatusCode}";
                    return provider;
                }

                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var doc = JObject.Parse(body);
                // A body with no "models" array counts as reachable with zero models. Entries with
                // a missing or empty "name" are dropped, and the rest are sorted with the default
                // string comparer.
                var models = (doc["models"] as JArray)?
                    .Select(m => m["name"]?.ToString())
                    .Where(n => !string.IsNullOrEmpty(n))
                    .OrderBy(n => n)
                    .ToList() ?? new List<string>();
                provider["reachable"] = true;
                provider["model_count"] = models.Count;
                provider["models"] = JArray.FromObject(models);
            }
            catch (Exception ex)
            {
                provider["reachable"] = false;
                // Prefers the inner exception's message when there is one, which is usually the
                // underlying cause of a wrapped HTTP failure.
                provider["error"] = ex.InnerException?.Message ?? ex.Message;
            }
            return provider;
        }

        /// <summary>
        /// Same flow as the local probe, but it first requires a key, sends it as a Bearer token,
        /// and reads model ids from "data[].id".
        /// </summary>
        private static JObject ProbeOpenAI(string apiKey)
        {
            var provider = new JObject { ["base_url"] = "https://api.openai.com" };
            if (string.IsNullOrEmpty(apiKey))
            {
                provider["reachable"] = false;
                provider["error"] = "API key not configured — set OPENAI_API_KEY secret or env var";
                return provider;
            }

            try
            {
                using var client = new HttpClient { BaseAddress = new Uri("https://api.openai.com"), Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
                client.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");
                var response = client.GetAsync("/v1/models").GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    provider["reachable"] = false;
                    provider["error"] = $"HTTP {(int)response.StatusCode}";
                    return provider;
                }

                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var doc = JObject.Parse(body);
                var models = (doc["data"] as JArray)?
                    .Select(m => m["id"]?.ToString())
                    .Where(n => !string.IsNullOrEmpty(n))
                    .OrderBy(n => n)
                    .ToList() ?? new List<string>();
                provider["reachable"] = true;
                provider["model_count"] = models.Count;
                provider["models"] = JArray.FromObject(models);
            }
            catch (Exception ex)
            {
                provider["reachable"] = false;
                provider["error"] = ex.InnerException?.Message ?? ex.Message;
            }
            return provider;
        }

        /// <summary>
        /// Mirrors the OpenAI probe: Bearer auth, "/v1/models", and ids taken from "data[].id".
        /// </summary>
        private static JObject ProbeMistral(string apiKey)
        {
            var provider = new JObject { ["base_url"] = "https://api.mistral.ai" };
            if (string.IsNullOrEmpty(apiKey))
            {
                provider["reachable"] = false;
                provider["error"] = "API key not configured — set MISTRAL_API_KEY secret or env var";
                return provider;
            }

            try
            {
                using var client = new HttpClient { BaseAddress = new Uri("https://api.mistral.ai"), Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
                client.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");
                var response = client.GetAsync("/v1/models").GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    provider["reachable"] = false;
                    provider["error"] = $"HTTP {(int)response.StatusCode}";
                    return provider;
                }

                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var doc = JObject.Parse(body);
                var models = (doc["data"] as JArray)?
                    .Select(m => m["id"]?.ToString())
                    .Where(n => !string.IsNullOrEmpty(n))
                    .OrderBy(n => n)
                    .ToList() ?? new List<string>();
                provider["reachable"] = true;
                provider["model_count"] = models.Count;
                provider["models"] = JArray.FromObject(models);
            }
            catch (Exception ex)
            {
                provider["reachable"] = false;
                provider["error"] = ex.InnerException?.Message ?? ex.Message;
            }
            return provider;
        }

        /// <summary>
        /// Differs from the other keyed probes only in authentication: the key goes in an
        /// "x-api-key" header instead of a Bearer token.
        /// </summary>
        private static JObject ProbeAnthropic(string apiKey)
        {
            var provider = new JObject { ["base_url"] = "https://api.anthropic.com" };
            if (string.IsNullOrEmpty(apiKey))
            {
                provider["reachable"] = false;
                provider["error"] = "API key not configured — set ANTHROPIC_API_KEY secret or env var";
                return provider;
            }

            try
            {
                using var client = new HttpClient { BaseAddress = new Uri("https://api.anthropic.com"), Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
                client.DefaultRequestHeaders.Add("x-api-key", apiKey);
                // This API expects a version header on every request, including the model listing.
                client.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
                var response = client.GetAsync("/v1/models").GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    provider["reachable"] = false;
                    provider["error"] = $"HTTP {(int)response.StatusCode}";
                    return provider;
                }

                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var doc = JObject.Parse(body);
                var models = (doc["data"] as JArray)?
                    .Select(m => m["id"]?.ToString())
                    .Where(n => !string.IsNullOrEmpty(n))
                    .OrderBy(n => n)
                    .ToList() ?? new List<string>();
                provider["reachable"] = true;
                provider["model_count"] = models.Count;
                provider["models"] = JArray.FromObject(models);
            }
            catch (Exception ex)
            {
                provider["reachable"] = false;
                provider["error"] = ex.InnerException?.Message ?? ex.Message;
            }
            return provider;
        }
    }
}
