using System.Diagnostics;
using System.Text.Json.Nodes;
using Newtonsoft.Json.Linq;
using TalroTix.Commands;

namespace TalroTix.Routes.Discovery;

/// <summary>
/// What one -probeConnector or -browseConnector request has learned so far, and the command reply
/// built from it. Every text that leaves through the reply passes the draft's <see cref="SecretScrubber"/>.
/// </summary>
internal sealed class DiscoveryReply
{
    public string? RouteType { get; set; }
    public List<string> Warnings { get; } = new();
    /// <summary>ENV / SECRET references of the draft that are not set on this broker.</summary>
    public List<string> Unresolved { get; set; } = new();
    /// <summary>Null until the draft has been parsed and its references resolved.</summary>
    public SecretScrubber? Scrubber { get; set; }
    /// <summary>The draft's endpoint, for the audit log; null when the draft never got that far.</summary>
    public string? AuditEndpoint { get; set; }
    public bool? Supported { get; set; }
    public string LastStage { get; private set; } = "request";
    public string? LastMessage { get; private set; }

    /// <summary>A reply that ends at <paramref name="stage"/> without an outcome from the target.</summary>
    public CommandResult Finish(string stage, string message, Stopwatch timer)
    {
        LastStage = stage;
        LastMessage = Scrub(message);
        var data = Envelope(stage, LastMessage, timer);
        return new CommandResult { Success = false, Message = LastMessage, Data = data };
    }

    /// <summary>The reply for an outcome of the probe or browse; it succeeds when the outcome reached "done".</summary>
    public CommandResult Apply(BrowseOutcome outcome, bool browse, BrowseRequest request, Stopwatch timer)
    {
        LastStage = outcome.Stage;
        LastMessage = Scrub(outcome.Message);
        var data = Envelope(outcome.Stage, LastMessage, timer);
        if (outcome.Reachable.HasValue) data["reachable"] = outcome.Reachable.Value;
        if (outcome.Endpoint != null) data["endpoint"] = Scrub(outcome.Endpoint);
        var warnings = new JsonArray();
        foreach (var warning in Warnings.Concat(outcome.Warnings)) warnings.Add(Scrub(warning));
        data["warnings"] = warnings;
        if (browse)
        {
            var nodes = new JsonArray();
            foreach (var node in outcome.Nodes) nodes.Add(JsonNode.Parse(node.ToJson().ToString(Newtonsoft.Json.Formatting.None)));
            data["path"] = request.Path;
            data["nodes"] = nodes;
            data["truncated"] = outcome.Truncated;
            data["next"] = outcome.Next;
        }
        if (outcome.Trust != null)
        {
            data["trust"] = new JsonObject
            {
                ["thumbprint"] = outcome.Trust.Thumbprint,
                ["subject"] = outcome.Trust.Subject,
                ["notBefore"] = outcome.Trust.NotBefore,
                ["notAfter"] = outcome.Trust.NotAfter,
            };
        }
        if (outcome.Extra != null)
        {
            foreach (var property in outcome.Extra.Properties())
                data[property.Name] = JsonNode.Parse(property.Value.ToString(Newtonsoft.Json.Formatting.None));
        }
        var success = outcome.Stage == "done";
        return new CommandResult { Success = success, Message = LastMessage, Data = data };
    }

    private JsonObject Envelope(string stage, string message, Stopwatch timer)
    {
        var data = new JsonObject
        {
            ["stage"] = stage,
            ["message"] = message,
            ["routeType"] = RouteType,
            ["elapsedMs"] = timer.ElapsedMilliseconds,
        };
        if (Supported.HasValue) data["supported"] = Supported.Value;
        if (Unresolved.Count > 0) data["unresolved"] = new JsonArray(Unresolved.Select(u => (JsonNode?)JsonValue.Create(u)).ToArray());
        if (Warnings.Count > 0 && stage != "done") data["warnings"] = new JsonArray(Warnings.Select(w => (JsonNode?)JsonValue.Create(Scrub(w))).ToArray());
        return data;
    }

    private string Scrub(string? text) => Scrubber != null ? Scrubber.Scrub(text) : text ?? "";
}
