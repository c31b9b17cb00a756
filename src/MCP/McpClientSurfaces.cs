using System.Text.Json;
using System.Text.Json.Nodes;
using TalroTix.A2UI;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;

namespace TalroTix.MCP;

/// <summary>
/// Chat surface delivery for MCP clients. Surfaces can be rendered inside conversational
/// AI interfaces; see: https://a2ui.org/faq/#a2ui-vs-mcp-apps
///
/// Two mutually exclusive delivery modes are negotiated per session from the client's
/// declared capabilities:
///
/// - A2UI: negotiated through the <c>org.calrorel/a2ui</c> extension, either in the
///   client capabilities' extensions or under the experimental capabilities.
///
/// - MCP Apps (
///   https://github.com/modelcontextprotocol/ext-apps/blob/main/specification/2026-01-26/apps.mdx
///   ): negotiated through the <c>io.modelcontextprotocol/ui</c> extension whose
///   mimeTypes include the MCP App HTML profile. For these clients the
///   <c>render_surface</c> tool declares the surface resource in its
///   <c>_meta.ui.resourceUri</c> and <c>ui/resourceUri</c> entries, and
///   <c>get_surface_values</c> is only available in this mode.
///
/// Mode resolution is opt-in: a client that advertises neither mode gets
/// <see cref="McpSurfaceMode.None"/>. The chosen mode filters tools/list so a
/// non-rendering client never sees surface tools, and surface tools are additionally
/// refused at call time for clients that negotiated a different path.
/// </summary>
public static class McpClientSurfaces
{
    /// <summary>
    /// The tools that only do anything for the client the server negotiated a surface
    /// path with. Everything else stays visible to every client.
    /// </summary>
    public static readonly IReadOnlySet<string> SurfaceTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "render_surface",
        "get_surface_values",
    };

    /// <summary>Client capability key for the A2UI extension, on the initialize
    /// request's extensions object (spec 14 §4).</summary>
    public const string A2uiExtension = "org.calrorel/a2ui";

    /// <summary>Client capability key for the MCP Apps extension, on the initialize
    /// request's extensions object (spec 14 §4).</summary>
    public const string McpAppsExtension = "io.modelcontextprotocol/ui";

    /// <summary>The only MCP Apps HTML resource type (spec §2.2).</summary>
    public const string McpAppMimeType = "text/html;profile=mcp-app";

    /// <summary>
    /// Host policy for MCP Apps: whether surfaces are offered to MCP Apps hosts.
    /// </summary>
    public const bool OfferSurfacesToMcpAppsHosts = true;

    /// <summary>
    /// The declared MCP Apps surface app's <c>ui://</c> resource, content-versioned:
    /// the content hash is part of the URI (<see cref="SurfaceUriFor"/>), so a new
    /// surface bundle is a new resource rather than stale content under an unchanged name.
    /// </summary>
    public static string SurfaceResourceUri => VersionedSurfaceUri.Value;

    /// <summary>The pre-versioning URI, which carries no content hash.</summary>
    public const string LegacySurfaceResourceUri = "ui://calrorel/surface.html";

    /// <summary>Hash characters carried in the versioned URI: a collision-resistance
    /// choice, not a security boundary.</summary>
    public const int SurfaceUriHashLength = 12;

    /// <summary>
    /// Computed once on first use, so the bundle hash is read a single time per process and every
    /// tools/list in that process declares the same URI.
    /// </summary>
    private static readonly Lazy<string> VersionedSurfaceUri = new(
        () => SurfaceUriFor(SurfaceBundle.Sha256));

    /// <summary>The content-versioned URI for a surface hash (first
    /// <see cref="SurfaceUriHashLength"/> hex characters).</summary>
    public static string SurfaceUriFor(string sha256) =>
        "ui://calrorel/surface-" + sha256[..SurfaceUriHashLength] + ".html";

    /// <summary>
    /// The client capabilities: the session's own capabilities when present, falling back
    /// to the <c>io.modelcontextprotocol/clientCapabilities</c> request meta.
    /// The session's own capabilities always win, so a client that did send them is
    /// never second-guessed.
    /// </summary>
    public static ClientCapabilities? ResolveCapabilities(
        ClientCapabilities? session, JsonObject? requestMeta)
    {
        if (session is not null)
        {
            return session;
        }

        // A missing meta, a missing key, or a key whose value is not a JSON object all resolve to
        // no capabilities, which later resolves to McpSurfaceMode.None.
        if (requestMeta is null
            || !requestMeta.TryGetPropertyValue("io.modelcontextprotocol/clientCapabilities", out var node)
            || node is not JsonObject capObject)
        {
            return null;
        }

        try
        {
            // Malformed capability JSON in the meta is treated as no declaration rather than
            // failing the request.
            return JsonSerializer.Deserialize<ClientCapabilities>(capObject, McpJsonUtilities.DefaultOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The delivery mode a client's capabilities declare (spec 14 §4). Opt-in only: no
    /// declaration resolves to <see cref="McpSurfaceMode.None"/>.
    /// </summary>
    public static McpSurfaceMode ResolveMode(ClientCapabilities? session, JsonObject? requestMeta) =>
        ResolveMode(ResolveCapabilities(session, requestMeta));

    /// <summary>
    /// The extension-first half of <see cref="ResolveMode(ClientCapabilities?, JsonObject?)"/>
    /// (spec 14 §4), over already-resolved capabilities.
    /// </summary>
    public static McpSurfaceMode ResolveMode(ClientCapabilities? capabilities)
    {
        // A declared A2UI extension, in either the extensions or the experimental
        // capabilities, wins over MCP Apps.
        if (HasExtension(capabilities, A2uiExtension) || HasExperimental(capabilities, A2uiExtension))
        {
            return McpSurfaceMode.A2ui;
        }

        // Reached only when no A2UI marker is present, so a client advertising both modes is
        // handled as A2UI.
        return SupportsMcpApps(capabilities) ? McpSurfaceMode.McpApps : McpSurfaceMode.None;
    }

    /// <summary>
    /// Whether a tool should be visible/callable for the mode. Non-surface tools are
    /// always available.
    /// </summary>
    public static bool IsAvailable(string toolName, McpSurfaceMode mode)
    {
        // Names outside SurfaceTools, including null or empty names, are never filtered or
        // refused.
        if (string.IsNullOrEmpty(toolName) || !SurfaceTools.Contains(toolName))
        {
            return true;
        }

        // get_surface_values reads back the values an earlier render_surface declared,
        // which only exists under the MCP Apps negotiated path. An A2UI client's
        // data-roundtrip path is action-request and a2ui-rpc (spec 14 §9.1).
        if (string.Equals(toolName, "get_surface_values", StringComparison.OrdinalIgnoreCase))
        {
            return mode == McpSurfaceMode.McpApps;
        }

        // render_surface is offered under either negotiated mode, A2UI or MCP Apps.
        return mode != McpSurfaceMode.None;
    }

    /// <summary>
    /// The tool list a negotiated mode sees (spec 14 §4): an MCP Apps client's
    /// render_surface gets the _meta.ui.resourceUri declarations, other clients
    /// the filtered tools unchanged.
    /// </summary>
    public static IList<Tool> FilterTools(
        IEnumerable<Tool> tools,
        McpSurfaceMode mode) =>
        [.. tools
            .Where(t => IsAvailable(t.Name, mode))
            .Select(t => mode == McpSurfaceMode.McpApps
                && string.Equals(t.Name, "render_surface", StringComparison.OrdinalIgnoreCase)
                ? WithSurfaceResource(t)
                : t)];

    /// <summary>
    /// A copy of the tool whose meta declares the surface resource the generic MCP Apps
    /// host fetches and iframes: the nested _meta.ui.resourceUri form and the
    /// flattened ui/resourceUri key.
    /// </summary>
    public static Tool WithSurfaceResource(Tool tool)
    {
        // A copy, leaving the caller's definition untouched: meta is mutable and Tool
        // carries no clone. Round-tripped through the same options tools/list uses.
        var copy = JsonSerializer.Deserialize<Tool>(
            JsonSerializer.Serialize(tool, McpJsonUtilities.DefaultOptions),
            McpJsonUtilities.DefaultOptions)!;

        // Existing meta and an existing ui object are kept and only the resourceUri entries are
        // set, so other keys the tool declared survive.
        var meta = copy.Meta ?? [];
        // A ui entry that is not a JSON object is replaced by a fresh object holding only
        // resourceUri.
        var ui = meta["ui"] as JsonObject ?? [];
        ui["resourceUri"] = SurfaceResourceUri;
        meta["ui"] = ui;
        meta["ui/resourceUri"] = SurfaceResourceUri;
        copy.Meta = meta;
        return copy;
    }

    /// <summary>
    /// Whether the client's <c>io.modelcontextprotocol/ui.mimeTypes</c> includes the
    /// MCP App HTML profile (spec 14 §2.2, §4).
    /// </summary>
    public static bool SupportsMcpApps(ClientCapabilities? capabilities)
    {
        var entries = capabilities?.Extensions;
        if (entries is null)
        {
            return false;
        }

        // Only the first entry whose name matches McpAppsExtension exactly (ordinal) decides the
        // result; every later entry is ignored.
        foreach (var (name, value) in entries)
        {
            if (!string.Equals(name, McpAppsExtension, StringComparison.Ordinal) || value is null)
            {
                continue;
            }

            JsonElement element;
            try
            {
                // Values arrive either as a JsonElement or as another object, so non-element
                // values are serialized to get one shape to inspect.
                element = value is JsonElement je
                    ? je
                    : JsonSerializer.SerializeToElement(value, McpJsonUtilities.DefaultOptions);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                // A value that cannot be serialized means MCP Apps is not supported, not an
                // exception out of capability resolution.
                return false;
            }

            // The extension must be an object with a mimeTypes array; a bare true or any other
            // shape does not enable MCP Apps.
            if (element.ValueKind != JsonValueKind.Object
                || !element.TryGetProperty("mimeTypes", out var mimeTypes)
                || mimeTypes.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            foreach (var mime in mimeTypes.EnumerateArray())
            {
                // Non-string entries in mimeTypes are skipped rather than rejected.
                if (mime.ValueKind == JsonValueKind.String
                    && IsMcpAppMime(mime.GetString()))
                {
                    return true;
                }
            }

            return false;
        }

        return false;
    }

    /// <summary>
    /// Spaces are removed and case is ignored, so "text/html; profile=mcp-app" and
    /// "TEXT/HTML;PROFILE=MCP-APP" both match.
    /// </summary>
    private static bool IsMcpAppMime(string? mime) =>
        string.Equals(
            (mime ?? string.Empty).Replace(" ", string.Empty, StringComparison.Ordinal),
            McpAppMimeType,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>The typed refusal for a surface tool the client did not negotiate (spec 14 §4).</summary>
    public static CallToolResult Refusal(string toolName)
    {
        // get_surface_values names only the MCP Apps path, because IsAvailable allows it for no
        // other mode.
        var message = string.Equals(toolName, "get_surface_values", StringComparison.OrdinalIgnoreCase)
            ? $"'{toolName}' is only available to MCP Apps views (clients that advertise the '{McpAppsExtension}' " +
              "extension with mimeTypes including '" + McpAppMimeType + "')."
            : $"'{toolName}' is only available to MCP clients that render chat surfaces " +
              $"(clients that advertise the '{A2uiExtension}' client capability, or MCP Apps hosts that advertise " +
              $"the '{McpAppsExtension}' extension with '{McpAppMimeType}'). " +
              "This client did not, so nothing would be shown to the user. Answer in text instead.";

        // The code in the structured content is SURFACE_UNSUPPORTED, so callers can recognise the
        // refusal without reading the message text.
        return new()
        {
            IsError = true,
            Content = [new TextContentBlock { Text = message }],
            StructuredContent = JsonSerializer.SerializeToElement(new
            {
                error = new { code = "SURFACE_UNSUPPORTED", message },
            }),
        };
    }

    public static bool HasExtension(ClientCapabilities? capabilities, string extension) =>
        IsAdvertised(capabilities?.Extensions, extension);

    public static bool HasExperimental(ClientCapabilities? capabilities, string key) =>
        IsAdvertised(capabilities?.Experimental, key);

    private static bool IsAdvertised(IDictionary<string, object>? entries, string name)
    {
        if (entries is null)
        {
            return false;
        }

        foreach (var (key, value) in entries)
        {
            // Keys are compared ordinally, so a differently cased key does not count as
            // advertised.
            if (!string.Equals(key, name, StringComparison.Ordinal))
            {
                continue;
            }

            if (value is null)
            {
                // Only the first key that matches is checked; when its value is null, the
                // capability is not advertised.
                return false;
            }

            // Any present marker counts, except an explicit false, null or undefined value.
            return value is JsonElement element
                ? element.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.False or JsonValueKind.Null)
                : value is not bool flag || flag;
        }

        return false;
    }
}
