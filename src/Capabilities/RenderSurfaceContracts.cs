/*
 * Holds a render request's title, raw JSON components, bindings and data, and a flag choosing the
 * render profile; the result carries a text summary plus either a message or an error object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

#region Using

using TalroTix.A2UI;

#endregion using

namespace TalroTix.Capabilities;

/// <summary>Validated request for MCP render_surface.</summary>
public sealed class RenderSurfaceRequest
{
    public string Title { get; init; }
    public JsonElement? Components { get; init; }
    public JsonElement? Bindings { get; init; }
    public JsonElement? Data { get; init; }
    public bool McpApps { get; init; }
    /// <summary>
    /// True selects the mcp-app profile, which CheckProfile holds components and calls to;
    /// otherwise the hub profile applies.
    /// </summary>
    public A2uiProfile Profile => McpApps ? A2uiProfiles.McpApp : A2uiProfiles.Hub;
}

/// <summary>Message/error split consumed by the authenticated MCP binding.</summary>
public sealed class RenderSurfaceResult
{
    public required string Summary { get; init; }
    public bool IsError { get; init; }
    public JsonObject Message { get; init; }
    public JsonObject Error { get; init; }
}
