// MCP Apps surface resource.
//
// Serves the bundled surface runtime as HTML under the surface URIs, for an MCP Apps host to
// resolve through resources/read and render.

using System.Collections.Generic;
using System.Text.Json.Nodes;
using TalroTix.A2UI;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace TalroTix.MCP;

public static class McpSurfaceResource
{
    /// <summary>
    /// Name of the primary resource; the second URI is registered as "calrorel-surface-legacy".
    /// </summary>
    public const string Name = "calrorel-surface";

    /// <summary>
    /// The second URI the surface is served under; both URIs serve the same content.
    /// </summary>
    const string CompatibleSurfaceUri = "ui://calrorel/surface.html";

    /// <summary>
    /// The MCP Apps <c>ui</c> metadata: empty CSP domain lists and the border preference.
    /// </summary>
    public static JsonObject UiMeta() => new()
    {
        ["ui"] = new JsonObject
        {
            ["csp"] = new JsonObject
            {
                ["connectDomains"] = new JsonArray(),
                ["resourceDomains"] = new JsonArray(),
                ["frameDomains"] = new JsonArray(),
            },
            ["prefersBorder"] = true,
        },
    };

    public static ReadResourceResult Read(string uri)
    {
        // Both URIs return the same bundle; only the Uri field echoes which one was asked for.
        string bundle = SurfaceBundle.Html;
        return new ReadResourceResult
        {
            Contents = new List<ResourceContents>
            {
                new TextResourceContents
                {
                    Uri = uri,
                    MimeType = "text/html;profile=mcp-app",
                    Text = bundle,
                    Meta = UiMeta(),
                },
            },
        };
    }

    /// <summary>
    /// Two registrations serve identical content so hosts can resolve either URI.
    /// </summary>
    public static McpServerResource[] Create() => new[]
    {
        Create(McpClientSurfaces.SurfaceResourceUri),
        Create(CompatibleSurfaceUri),
    };

    static McpServerResource Create(string uri) => McpServerResource.Create(
        () => Read(uri),
        new McpServerResourceCreateOptions
        {
            UriTemplate = uri,
            Name = uri == CompatibleSurfaceUri ? "calrorel-surface-legacy" : Name,
            Title = "Calrorel surface",
            Description = "The view MCP Apps hosts render render_surface results in.",
            MimeType = "text/html;profile=mcp-app",
            Meta = UiMeta(),
        });
}
