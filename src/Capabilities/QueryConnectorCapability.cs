/*
 * Runs a connector query for one named user through QueryConnectorTool with a fixed 30-second
 * timeout. It maps the tool's string result to a returned JSON element or a
 * ConnectorToolException. A blank user is rejected before the tool is called.
 */
using TalroTix.Agents.ToolSurface.BrokerTools;

using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.Capabilities;

/// <summary>
/// MCP adapter over the broker query_connector product path.
/// </summary>
public sealed class QueryConnectorCapability
{
    public const string Name = "query_connector";
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly BrokerToolServices _services;

    internal QueryConnectorCapability(BrokerToolServices? services = null)
    {
        // A null argument, including from the public constructor, falls back to new
        // BrokerToolServices(null).
        _services = services ?? new BrokerToolServices(null);
    }

    public QueryConnectorCapability()
        : this(null)
    {
    }

    /// <summary>
    /// Returns structured content from the broker read result object.
    /// Throws when no user identity is given.
    /// </summary>
    public async Task<JsonElement> ExecuteAsync(
        string connector,
        string operation,
        string query,
        int? maxRows,
        string? user,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(user))
            throw new ConnectorToolException("No authenticated identity for this call. MCP clients must present a bearer token.");

        var result = await QueryConnectorTool.RunAsync(
            connector,
            operation,
            query,
            maxRows,
            new[] { user },
            Timeout,
            _services,
            cancellationToken).ConfigureAwait(false);

        // Only results starting with '{' are parsed as JSON. Any other text becomes the exception
        // message.
        if (result.StartsWith('{'))
        {
            using var doc = JsonDocument.Parse(result);
            var root = doc.RootElement;
            // Clone is needed because the root element's memory is released when doc is disposed
            // at scope end.
            if (root.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True)
                return root.Clone();

            if (root.TryGetProperty("message", out var message) && message.ValueKind is JsonValueKind.String)
                throw new ConnectorToolException(message.GetString());
        }

        // Reached for non-JSON text, or for JSON with neither a true success nor a string message.
        // The raw result becomes the message.
        throw new ConnectorToolException(result);
    }
}
