// Stand-in for an OpenAI-compatible LLM service, for runs and tests on this machine.
// It speaks the chat completions protocol (plain JSON, and SSE when "stream": true) and lists one
// model; it thinks nothing: it echoes the last user message, calls a tool when that message asks
// for one offered by name ("call <tool> {json}" / "use <tool> {json}"), and after a tool result
// answers with that result. Usage counts words as tokens; max_completion_tokens cuts the answer
// (finish_reason "length"). Binds 127.0.0.1 on the port given as argument (N or --port N), else
// env LLM_STUB_PORT, else 11500. Model id: env LLM_STUB_MODEL, else "stub-model".
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var port = PortOf(args);
var modelId = Environment.GetEnvironmentVariable("LLM_STUB_MODEL") is { Length: > 0 } m ? m : "stub-model";
var started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.MapGet("/v1/models", () => Results.Json(new JsonObject
{
    ["object"] = "list",
    ["data"] = new JsonArray(new JsonObject
    {
        ["id"] = modelId, ["object"] = "model", ["created"] = started, ["owned_by"] = "llm-stub",
    }),
}));

app.MapPost("/v1/chat/completions", async (HttpContext http) =>
{
    JsonObject request;
    try
    {
        request = await JsonNode.ParseAsync(http.Request.Body, cancellationToken: http.RequestAborted) as JsonObject
                  ?? throw new JsonException("the body is not a JSON object");
    }
    catch (JsonException e)
    {
        return Error(400, "The request body is not valid JSON: " + e.Message);
    }

    if (request["messages"] is not JsonArray { Count: > 0 } messages)
        return Error(400, "'messages' must be a non-empty array.");

    var model = request["model"]?.GetValue<string>() is { Length: > 0 } asked ? asked : modelId;
    var reply = Answer(messages, request["tools"] as JsonArray);
    var promptTokens = messages.Sum(msg => Words(TextOf(msg?["content"])) + 3);

    // The output ceiling: only text is cut; a tool call is short and goes out whole.
    var limit = (int?)request["max_completion_tokens"] ?? (int?)request["max_tokens"];
    if (reply.ToolCall is null && limit is > 0 && Words(reply.Text) > limit)
        reply = new Reply(string.Join(' ', SplitWords(reply.Text).Take(limit.Value)), null, "length");

    var completionTokens = reply.ToolCall is { } tc ? Words(tc.Arguments) + 3 : Words(reply.Text);
    var usage = new JsonObject
    {
        ["prompt_tokens"] = promptTokens, ["completion_tokens"] = completionTokens,
        ["total_tokens"] = promptTokens + completionTokens,
    };
    var id = "chatcmpl-" + Guid.NewGuid().ToString("N");
    var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    if (request["stream"]?.GetValue<bool>() != true)
    {
        var message = new JsonObject { ["role"] = "assistant", ["content"] = reply.ToolCall is null ? reply.Text : null };
        if (reply.ToolCall is { } call) message["tool_calls"] = new JsonArray(call.ToJson(withIndex: false));
        return Results.Json(new JsonObject
        {
            ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0, ["message"] = message, ["logprobs"] = null, ["finish_reason"] = reply.FinishReason,
            }),
            ["usage"] = usage,
        });
    }

    http.Response.ContentType = "text/event-stream";
    http.Response.Headers.CacheControl = "no-cache";
    async Task Send(JsonObject? delta, string? finish, JsonObject? withUsage = null)
    {
        var chunk = new JsonObject
        {
            ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model,
            ["choices"] = delta is null && finish is null
                ? new JsonArray()
                : new JsonArray(new JsonObject
                {
                    ["index"] = 0, ["delta"] = delta ?? new JsonObject(), ["logprobs"] = null, ["finish_reason"] = finish,
                }),
        };
        if (withUsage is not null) chunk["usage"] = withUsage;
        await http.Response.WriteAsync("data: " + chunk.ToJsonString() + "\n\n", http.RequestAborted);
        await http.Response.Body.FlushAsync(http.RequestAborted);
    }

    if (reply.ToolCall is { } streamed)
    {
        var first = streamed.ToJson(withIndex: true);
        first["function"]!["arguments"] = "";
        await Send(new JsonObject { ["role"] = "assistant", ["content"] = null, ["tool_calls"] = new JsonArray(first) }, null);
        await Send(new JsonObject
        {
            ["tool_calls"] = new JsonArray(new JsonObject
            {
                ["index"] = 0, ["function"] = new JsonObject { ["arguments"] = streamed.Arguments },
            }),
        }, null);
    }
    else
    {
        await Send(new JsonObject { ["role"] = "assistant", ["content"] = "" }, null);
        // The text goes out a few words at a time, as a real server's tokens would.
        var pieces = Regex.Matches(reply.Text, @"\S+\s*|\s+").Select(x => x.Value).Chunk(3);
        foreach (var piece in pieces)
            await Send(new JsonObject { ["content"] = string.Concat(piece) }, null);
    }

    await Send(new JsonObject(), reply.FinishReason);
    if (request["stream_options"]?["include_usage"]?.GetValue<bool>() == true)
        await Send(null, null, usage);
    await http.Response.WriteAsync("data: [DONE]\n\n", http.RequestAborted);
    return Results.Empty;
});

Console.WriteLine($"LLM stub (OpenAI-compatible) on http://127.0.0.1:{port}/v1, model {modelId}");
app.Run();

// The turn: a tool result is answered with it; a message that asks for an offered tool calls it;
// anything else is echoed.
static Reply Answer(JsonArray messages, JsonArray? tools)
{
    var last = messages[^1];
    if ((string?)last?["role"] == "tool")
    {
        var results = new List<string>();
        for (var i = messages.Count - 1; i >= 0 && (string?)messages[i]?["role"] == "tool"; i--)
            results.Insert(0, $"{ToolNameOf(messages, (string?)messages[i]?["tool_call_id"])} returned: {TextOf(messages[i]?["content"])}");
        return new Reply("The tool result: " + string.Join("; ", results), null, "stop");
    }

    var userText = messages.LastOrDefault(msg => (string?)msg?["role"] == "user") is { } user ? TextOf(user["content"]) : "";
    var offered = (tools ?? new JsonArray())
        .Select(t => (string?)t?["function"]?["name"]).OfType<string>()
        .OrderByDescending(name => name.Length); // the longest first, so "get_time_utc" beats "get_time"
    foreach (var name in offered)
    {
        var asked = Regex.Match(userText, $@"\b(?:call|use)\s+(?:the\s+)?(?:tool\s+)?[`'""]?{Regex.Escape(name)}(?![\w-])",
            RegexOptions.IgnoreCase);
        if (asked.Success)
            return new Reply("", new ToolCall("call_" + Guid.NewGuid().ToString("N")[..24], name,
                JsonObjectAfter(userText, asked.Index + asked.Length)), "tool_calls");
    }

    return new Reply(string.IsNullOrWhiteSpace(userText)
        ? "I received a message with no text."
        : "You said: " + userText.Trim(), null, "stop");
}

// The tool an assistant turn called under this id, or "the tool" if none is found.
static string ToolNameOf(JsonArray messages, string? callId)
{
    foreach (var msg in messages)
        foreach (var call in msg?["tool_calls"] as JsonArray ?? new JsonArray())
            if (callId is not null && (string?)call?["id"] == callId)
                return (string?)call?["function"]?["name"] ?? "the tool";
    return "the tool";
}

// The first JSON object written after position 'from' in the text, compact; "{}" if there is none.
static string JsonObjectAfter(string text, int from)
{
    var start = text.IndexOf('{', from);
    for (var end = start < 0 ? -1 : text.IndexOf('}', start); end >= 0; end = text.IndexOf('}', end + 1))
    {
        try
        {
            if (JsonNode.Parse(text[start..(end + 1)]) is JsonObject found) return found.ToJsonString();
        }
        catch (JsonException)
        {
            // Not whole yet: try the next closing brace.
        }
    }
    return "{}";
}

// A message's text: a string, or the text parts of a content array (other parts are counted).
static string TextOf(JsonNode? content)
{
    if (content is JsonValue value) return value.TryGetValue<string>(out var s) ? s : value.ToJsonString();
    if (content is not JsonArray parts) return "";
    var text = string.Join("\n", parts.Where(p => (string?)p?["type"] == "text").Select(p => (string?)p?["text"] ?? ""));
    var others = parts.Count(p => (string?)p?["type"] != "text");
    return others == 0 ? text : $"{text} (with {others} attachment{(others == 1 ? "" : "s")})";
}

static IEnumerable<string> SplitWords(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
static int Words(string text) => SplitWords(text).Count();

static IResult Error(int status, string message) => Results.Json(new JsonObject
{
    ["error"] = new JsonObject { ["message"] = message, ["type"] = "invalid_request_error", ["code"] = null },
}, statusCode: status);

static int PortOf(string[] args)
{
    var given = args.Length >= 2 && args[0] == "--port" ? args[1] : args.FirstOrDefault(a => !a.StartsWith('-'));
    given ??= Environment.GetEnvironmentVariable("LLM_STUB_PORT");
    if (given is null) return 11500;
    return int.TryParse(given, out var p) && p is > 0 and < 65536
        ? p
        : throw new ArgumentException($"'{given}' is not a port number (1-65535).");
}

record ToolCall(string Id, string Name, string Arguments)
{
    public JsonObject ToJson(bool withIndex)
    {
        var json = new JsonObject();
        if (withIndex) json["index"] = 0;
        json["id"] = Id;
        json["type"] = "function";
        json["function"] = new JsonObject { ["name"] = Name, ["arguments"] = Arguments };
        return json;
    }
}

record Reply(string Text, ToolCall? ToolCall, string FinishReason);
