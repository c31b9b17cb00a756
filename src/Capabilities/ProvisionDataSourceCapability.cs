using System.Text.Json;
using TalroTix.Commands;

namespace TalroTix.Capabilities;

/// <summary>A request to provision one new data source.</summary>
public sealed class ProvisionRequest
{
    /// <summary>
    /// The route type whose template is read, or of which the new route is.
    /// </summary>
    public required string RouteType { get; init; }

    /// <summary>The source's route name.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// The filled-in <c>-addRoute</c> definition. When null or blank, the call is a read of
    /// the template shape rather than a request to create anything.
    /// </summary>
    public string? Definition { get; init; }

    /// <summary>
    /// How to find the created source's topics afterwards. Defaults to the route name.
    /// </summary>
    public string? Filter { get; init; }

    /// <summary>The configured MQTT username, threaded through to every relayed command.</summary>
    public required string User { get; init; }
}

/// <summary>
/// What provisioning reached.
///
/// The steps are reported separately because they fail differently and a caller's next
/// move differs: a rejected <c>-addRoute</c> means fix the definition; a failed connection
/// check means the device or the gateway needs attention; an empty topic set after both
/// succeeded means the topics are not where the filter looked.
/// </summary>
public sealed class ProvisionResult
{
    /// <summary>True when the run reached its goal.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("success")]
    public required bool Success { get; init; }

    /// <summary>Where the run stopped: "template", "added", "connected", "verified", or "failed".</summary>
    [System.Text.Json.Serialization.JsonPropertyName("step")]
    public required string Step { get; init; }

    /// <summary>The route template, present when the call was a read.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("template")]
    public string? Template { get; init; }

    /// <summary>The broker's response to <c>-addRoute</c>, parsed when it was JSON.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("add_result")]
    public object? AddResult { get; init; }

    /// <summary>The broker's response to the connection check.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("connection")]
    public object? Connection { get; init; }

    /// <summary>Topics now carrying this source's data.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("topics")]
    public PagedResult<ExploredTopic>? Topics { get; init; }

    /// <summary>Why the run stopped, when it did.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("error")]
    public string? Error { get; init; }
}

/// <summary>
/// Implements <c>provision_data_source</c>: adds a device source as a route, checks its
/// connection and explores its data, from one guided call.
///
/// The capability holds no protocol knowledge: everything device-specific is supplied
/// inside the route definition.
/// </summary>
public sealed class ProvisionDataSourceCapability
{
    private readonly IBrokerCommandExecutor _executor;
    private readonly ExploreTopicsCapability _topics;

    /// <param name="executor">Relays the provisioning commands and the connection check.</param>
    /// <param name="topics">The topic surface read back to confirm the source is alive.</param>
    public ProvisionDataSourceCapability(IBrokerCommandExecutor executor, ITopicCatalog topics)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        ArgumentNullException.ThrowIfNull(topics);
        // Topics are read back through the same catalog supplied here, so verification sees only
        // what that catalog exposes.
        _topics = new ExploreTopicsCapability(topics);
    }

    /// <summary>Provisions the source, or reads the route template when the definition is absent.</summary>
    public ProvisionResult Execute(ProvisionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Both fields are checked first because the template read needs the type and the
        // connection check needs the name.
        if (String.IsNullOrWhiteSpace(request.RouteType) || String.IsNullOrWhiteSpace(request.Name))
        {
            return new ProvisionResult
            {
                Success = false,
                Step = "failed",
                Error = "route_type and name are required.",
            };
        }

        // Without a definition the call reads the route type's template, which names the
        // fields an agent must supply to build one.
        if (String.IsNullOrWhiteSpace(request.Definition))
        {
            // A template read creates nothing; success or failure is reported with step
            // "template".
            var prototype = _executor.Execute("-routeCode", request.RouteType, request.User);

            return prototype.Success
                ? new ProvisionResult { Success = true, Step = "template", Template = prototype.Message }
                : new ProvisionResult { Success = false, Step = "template", Error = prototype.Message };
        }

        // The definition is relayed as written; the route name in it is not compared with
        // request.Name, which alone drives the connection check.
        var added = _executor.Execute("-addRoute", request.Definition, request.User);
        var addPayload = ParsePayload(added.Message);

        // A rejected add stops before the connection check, so no check runs against a route that
        // does not exist.
        if (added.Success == false)
        {
            return new ProvisionResult
            {
                Success = false,
                Step = "added",
                AddResult = addPayload,
                Error = added.Message,
            };
        }

        var checkDevice = _executor.Execute("-checkRouteConnection", request.Name, request.User);
        var connection = ParsePayload(checkDevice.Message);

        // A failed check still returns the add result, since the route was created and may need
        // removing.
        if (checkDevice.Success == false)
        {
            return new ProvisionResult
            {
                Success = false,
                Step = "connected",
                AddResult = addPayload,
                Connection = connection,
                Error = checkDevice.Message,
            };
        }

        // Topics are sought by the route name unless the caller gave a filter.
        var filter = String.IsNullOrWhiteSpace(request.Filter) ? request.Name : request.Filter;
        var topics = _topics.Execute(filter, ListQuery.Parse(limit: null, cursor: null, responseFormat: "concise"));
        // No topics after a good connection is still a success, reported as step "connected"
        // rather than "verified".
        var verified = topics.Total > 0;

        return new ProvisionResult
        {
            Success = true,
            Step = verified ? "verified" : "connected",
            AddResult = addPayload,
            Connection = connection,
            Topics = topics,
        };
    }

    /// <summary>
    /// Parses the broker's message when it is JSON, and carries it through untouched when it
    /// is not — the broker's replies are not uniformly JSON, and a caller still needs to see
    /// what came back even then.
    /// </summary>
    private static object? ParsePayload(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            // Null or blank messages come back unchanged rather than as parse errors.
            return message;
        }

        try
        {
            using var document = JsonDocument.Parse(message);
            // Cloned so the element outlives the disposed document when serialized later.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return message;
        }
    }
}
