/*
 * Builds a one-shot report of which AI model providers the broker can reach and what models each
 * lists, publishes it as a retained MQTT message, and returns the same JSON as the command result.
 * DiscoverProviders settles one setting per provider from the command argument, secrets,
 * environment variables or a default. It then calls the five Probe methods one after another. Each
 * probe turns any failure into a reachable=false entry with an error text, so the command itself
 * always reports success. The probes share only the timeout constant; each builds and disposes its
 * own HttpClient.
 */
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.Commands;
using TalroTix.Station;
using MQTTnet.Protocol;

namespace TalroTix.Routes.AI;

/// <summary>
/// :ai providers — a one-shot discovery snapshot of every AI provider the broker
/// knows how to reach.
///
/// Publishes the snapshot (retained) to $SYS/Calrorel/AI/Providers and returns it as
/// the command's message. Ollama gets a GET /api/tags probe; the hosted providers are
/// probed for their model list only when an API key is configured, otherwise they
/// report the missing key.
/// </summary>
public static class LlmProviderDiscovery
{
    /// <summary>
    /// Applied as HttpClient.Timeout in every probe. The probes run one after another, so if all
    /// five are probed and all time out, the command blocks for about 40 seconds.
    /// </summary>
    private const int TimeoutSeconds = 8;

    /// <summary>
    /// Returns the first candidate that is not null or whitespace, trimmed, or "" when none is.
    /// Example: FirstSet(null, "  ", " k ") gives "k". The empty result is what the hosted probes
    /// test for when deciding a key is missing.
    /// </summary>
    internal static string FirstSet(params string?[] candidates) =>
        candidates.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))?.Trim() ?? string.Empty;

    /// <summary>
    /// The argument may be empty, a JSON object with any of ollamaUrl, openaiKey, mistralKey,
    /// anthropicKey and geminiKey, or any other text, which is taken as the Ollama URL. Values from
    /// the argument win over secrets and environment variables.
    /// </summary>
    public static CommandResult DiscoverProviders(string argument)
    {
        var result = new CommandResult();

        string? ollamaUrl = null, openaiKey = null, mistralKey = null,
                anthropicKey = null, geminiKey = null;
        if (!string.IsNullOrWhiteSpace(argument))
        {
            // Optional JSON argument with any of the provider configuration strings.
            // Falls back to a bare Ollama URL if the argument isn't JSON.
            try
            {
                var cfg = JObject.Parse(argument);
                ollamaUrl = cfg["ollamaUrl"]?.ToString();
                openaiKey = cfg["openaiKey"]?.ToString();
                mistralKey = cfg["mistralKey"]?.ToString();
                anthropicKey = cfg["anthropicKey"]?.ToString();
                geminiKey = cfg["geminiKey"]?.ToString();
            }
            catch
            {
                // The catch catches every exception, so any parse failure, not just malformed
                // JSON, routes here.
                ollamaUrl = argument.Trim();
            }
        }

        // The literal default means the Ollama URL is never empty, so Ollama is always probed. The
        // hosted providers are probed only when a key is found.
        ollamaUrl = FirstSet(ollamaUrl, EnvManager.GetEnv("OLLAMA_HOST"), "http://localhost:11434");
        // Defined secrets take precedence; env vars are the fallback for
        // non-secret deployments (legacy environment-variable expectation).
        openaiKey = FirstSet(openaiKey, EnvManager.GetSecret("OPENAI_API_KEY"), EnvManager.GetEnv("OPENAI_API_KEY"));
        mistralKey = FirstSet(mistralKey, EnvManager.GetSecret("MISTRAL_API_KEY"), EnvManager.GetEnv("MISTRAL_API_KEY"));
        anthropicKey = FirstSet(anthropicKey, EnvManager.GetSecret("ANTHROPIC_API_KEY"), EnvManager.GetEnv("ANTHROPIC_API_KEY"));
        geminiKey = FirstSet(geminiKey, EnvManager.GetSecret("GEMINI_API_KEY"), EnvManager.GetEnv("GEMINI_API_KEY"));

        // The initializer runs the probes in this order, one at a time. None of them throws,
        // because each catches its own errors, so the snapshot always has all five keys.
        var snapshot = new JObject
        {
            ["ollama"] = ProbeOllama(ollamaUrl),
            ["openai"] = ProbeOpenAI(openaiKey),
            ["mistral"] = ProbeMistral(mistralKey),
            ["anthropic"] = ProbeAnthropic(anthropicKey),
            ["gemini"] = ProbeGemini(geminiKey),
        };

        // The timestamp is UTC with milliseconds and a literal Z, for example
        // 2000-01-01T00:00:00.000Z.
        var payload = new JObject
        {
            ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["providers"] = snapshot,
        };
        var json = payload.ToString(Formatting.Indented);

        // The message is retained, so a client that subscribes later still receives the latest
        // snapshot. Each run replaces the previous one, and QoS 0 gives no delivery retry.
        StationRuntime.SendPublishOfTopic(
            "$SYS/Calrorel/AI/Providers",
            json,
            clientid: TalroTix.Helpers.BrokerMqttClientIds.InternalSentinel + "JohnDoe",
            qos: (int)MqttQualityOfServiceLevel.AtMostOnce,
            retain: true);

        // Success does not depend on any provider being reachable; per-provider failures appear
        // only inside the snapshot.
        result.Success = true;
        result.Message = json;
        return result;
    }

    private static JObject ProbeOllama(string baseUrl)
    {
        var entry = new JObject { ["base_url"] = baseUrl };
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
            // This blocks the calling thread until the response arrives or the timeout fires.
            var response = client.GetAsync("/api/tags").GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                entry["reachable"] = false;
                entry["error"] = $"HTTP {(int)response.StatusCode}";
                return entry;
            }

            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // A body that is not a JSON object throws here, and the catch reports that as
            // unreachable.
            var obj = JObject.Parse(body);
            var arr = obj["models"] as JArray;
            // Entries without a name are dropped and the rest are sorted ordinally. A body with no
            // "models" array still counts as reachable, with model_count 0.
            var names = (arr?.Select(m => m["name"]?.ToString())
                              .Where(n => !string.IsNullOrEmpty(n))
                              .OrderBy(n => n, StringComparer.Ordinal)
                              .ToList()) ?? new List<string>();
            entry["reachable"] = true;
            entry["model_count"] = names.Count;
            entry["models"] = JArray.FromObject(names);
        }
        catch (Exception ex)
        {
            entry["reachable"] = false;
            // The inner exception's message is preferred where there is one, since the outer
            // message of a wrapped failure is often generic.
            entry["error"] = ex.InnerException?.Message ?? ex.Message;
        }
        return entry;
    }

    /// <summary>
    /// An empty key returns before any network call, so an unconfigured provider costs no time.
    /// Model ids come from data[].id.
    /// </summary>
    private static JObject ProbeOpenAI(string apiKey)
    {
        var entry = new JObject { ["base_url"] = "https://api.openai.com" };
        if (string.IsNullOrEmpty(apiKey))
        {
            entry["reachable"] = false;
            entry["error"] = "API key not configured — set OPENAI_API_KEY secret or env var";
            return entry;
        }
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri("https://api.openai.com"), Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + apiKey);
            var response = client.GetAsync("/v1/models").GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                entry["reachable"] = false;
                entry["error"] = $"HTTP {(int)response.StatusCode}";
                return entry;
            }
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var obj = JObject.Parse(body);
            var arr = obj["data"] as JArray;
            var names = (arr?.Select(m => m["id"]?.ToString())
                              .Where(n => !string.IsNullOrEmpty(n))
                              .OrderBy(n => n, StringComparer.Ordinal)
                              .ToList()) ?? new List<string>();
            entry["reachable"] = true;
            entry["model_count"] = names.Count;
            entry["models"] = JArray.FromObject(names);
        }
        catch (Exception ex)
        {
            entry["reachable"] = false;
            entry["error"] = ex.InnerException?.Message ?? ex.Message;
        }
        return entry;
    }

    /// <summary>
    /// This has the same shape as the OpenAI probe: a bearer token, GET /v1/models, and ids taken
    /// from data[].id.
    /// </summary>
    private static JObject ProbeMistral(string apiKey)
    {
        var entry = new JObject { ["base_url"] = "https://api.mistral.ai" };
        if (string.IsNullOrEmpty(apiKey))
        {
            entry["reachable"] = false;
            entry["error"] = "API key not configured — set MISTRAL_API_KEY secret or env var";
            return entry;
        }
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri("https://api.mistral.ai"), Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + apiKey);
            var response = client.GetAsync("/v1/models").GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                entry["reachable"] = false;
                entry["error"] = $"HTTP {(int)response.StatusCode}";
                return entry;
            }
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var obj = JObject.Parse(body);
            var arr = obj["data"] as JArray;
            var names = (arr?.Select(m => m["id"]?.ToString())
                              .Where(n => !string.IsNullOrEmpty(n))
                              .OrderBy(n => n, StringComparer.Ordinal)
                              .ToList()) ?? new List<string>();
            entry["reachable"] = true;
            entry["model_count"] = names.Count;
            entry["models"] = JArray.FromObject(names);
        }
        catch (Exception ex)
        {
            entry["reachable"] = false;
            entry["error"] = ex.InnerException?.Message ?? ex.Message;
        }
        return entry;
    }

    /// <summary>
    /// This authenticates with an x-api-key header instead of a bearer token. It also sends the
    /// fixed version header, and the request fails without it.
    /// </summary>
    private static JObject ProbeAnthropic(string apiKey)
    {
        var entry = new JObject { ["base_url"] = "https://api.anthropic.com" };
        if (string.IsNullOrEmpty(apiKey))
        {
            entry["reachable"] = false;
            entry["error"] = "API key not configured — set ANTHROPIC_API_KEY secret or env var";
            return entry;
        }
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri("https://api.anthropic.com"), Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
            client.DefaultRequestHeaders.Add("x-api-key", apiKey);
            client.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
            var response = client.GetAsync("/v1/models").GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                entry["reachable"] = false;
                entry["error"] = $"HTTP {(int)response.StatusCode}";
                return entry;
            }
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var obj = JObject.Parse(body);
            var arr = obj["data"] as JArray;
            var names = (arr?.Select(m => m["id"]?.ToString())
                              .Where(n => !string.IsNullOrEmpty(n))
                              .OrderBy(n => n, StringComparer.Ordinal)
                              .ToList()) ?? new List<string>();
            entry["reachable"] = true;
            entry["model_count"] = names.Count;
            entry["models"] = JArray.FromObject(names);
        }
        catch (Exception ex)
        {
            entry["reachable"] = false;
            entry["error"] = ex.InnerException?.Message ?? ex.Message;
        }
        return entry;
    }

    /// <summary>
    /// The key travels in the x-goog-api-key header rather than the query string. Only one page is
    /// read, and pageSize asks for up to 1000 entries in it.
    /// </summary>
    private static JObject ProbeGemini(string apiKey)
    {
        var entry = new JObject { ["base_url"] = "https://generativelanguage.googleapis.com" };
        if (string.IsNullOrEmpty(apiKey))
        {
            entry["reachable"] = false;
            entry["error"] = "API key not configured — set GEMINI_API_KEY secret or env var";
            return entry;
        }
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri("https://generativelanguage.googleapis.com"), Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
            client.DefaultRequestHeaders.Add("x-goog-api-key", apiKey);
            var response = client.GetAsync("/v1beta/models?pageSize=1000").GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                entry["reachable"] = false;
                entry["error"] = $"HTTP {(int)response.StatusCode}";
                return entry;
            }
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var obj = JObject.Parse(body);
            var arr = obj["models"] as JArray;
            // Only models whose supportedGenerationMethods contains "generateContent" are kept,
            // and the "models/" prefix is stripped. For example, "models/abc" becomes "abc", which
            // matches the other providers' bare ids.
            var names = (arr?.Where(m => m["supportedGenerationMethods"] is JArray methods && methods.Any(g => g.ToString() == "generateContent"))
                              .Select(m => m["name"]?.ToString())
                              .Where(n => !string.IsNullOrEmpty(n))
                              .Select(n => n!.StartsWith("models/", StringComparison.Ordinal) ? n.Substring("models/".Length) : n!)
                              .OrderBy(n => n, StringComparer.Ordinal)
                              .ToList()) ?? new List<string>();
            entry["reachable"] = true;
            entry["model_count"] = names.Count;
            entry["models"] = JArray.FromObject(names);
        }
        catch (Exception ex)
        {
            entry["reachable"] = false;
            entry["error"] = ex.InnerException?.Message ?? ex.Message;
        }
        return entry;
    }
}
