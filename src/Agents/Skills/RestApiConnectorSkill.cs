namespace TalroTix.Agents.Skills;

using TalroTix.Routes;

using System.Text;

/// <summary>
/// Turns the bundled REST connector route templates into skill cards: the family overview card gets
/// an apps-by-category list, and each connector gets its own generated card.
/// </summary>
internal static class RestApiConnectorSkill
{
    public const string Name = "rest-api-connectors";

    /// <summary>
    /// Connector card names are this prefix plus an app code, for example
    /// "rest-api-connectors/{code}"; the prefix match below ignores case.
    /// </summary>
    private const string ConnectorPrefix = Name + "/";

    /// <summary>
    /// Renders the bundled <c>rest_api/</c> connector catalogue INTO the connector-family card: an apps-by-category
    /// section in the usual <c>` code `</c> span style, appended to the curated prose. Per-connector source does NOT
    /// live on this card; each connector has its own <c>rest-api-connectors/{code}</c> card. Returns <c>null</c> when
    /// no connector templates are bundled, so the prose never steers the model at a connector that does not exist.
    /// </summary>
    public static AgentSkill? WithCatalogue(AgentSkill prose)
    {
        string[] codes = RouteTemplates.GetConnectorTemplateTypes();
        // With no bundled templates the family card is dropped from the catalogue rather than
        // shown with an empty list.
        if (codes.Length is 0)
        {
            return null;
        }

        // Parse each app's leading metadata block once - it already carries NAME, DESCRIPTION and CATEGORY, though
        // a connector without them falls back to its code and the 'Other' category rather than failing the render.
        var apps = codes
            .Select(code => (Code: code, Metadata: SplitMetadata(code)))
            .Select(candidate => (Code: candidate.Code, Name: Field(candidate.Metadata, "NAME", candidate.Code), Category: Field(candidate.Metadata, "CATEGORY", "Other")))
            .ToList();

        // Trailing newlines are trimmed first so that exactly one blank line separates the prose
        // from the appended heading, however the prose ends.
        StringBuilder builder = new(prose.Content.TrimEnd('\n'));
        _ = builder.AppendLine();
        _ = builder.AppendLine();
        _ = builder.AppendLine("## Apps by category");
        // Categories sort ordinally, so an upper-case category sorts ahead of a lower-case one,
        // and the card text stays the same from run to run.
        foreach (IGrouping<string, (string Code, string Name, string Category)> category in apps
            .GroupBy(app => app.Category)
            .OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            _ = builder.AppendLine();
            _ = builder.AppendLine($"### {category.Key}");
            // Within a category, apps sort by display name ignoring case; an app with no NAME
            // sorts by its code, because the code is its fallback name.
            foreach ((string Code, string Name, string Category) app in category.OrderBy(app => app.Name, StringComparer.OrdinalIgnoreCase))
            {
                _ = builder.AppendLine($"- `{app.Code}` — {app.Name}");
            }
        }

        // A copy with only the content replaced keeps the card's name and description, so the
        // catalogue key stays the same.
        return prose with { Content = builder.ToString() };
    }

    /// <summary>
    /// The generated <c>rest-api-connectors/{code}</c> card: what the app is, its category/status/doc link, the
    /// broker secrets the template needs, its license requirements, and the template source to fill in. Unknown
    /// codes get a short pointer at the overview card instead (mirrors the catalogue's own unknown-type message).
    /// </summary>
    public static bool TryLoadConnector(string name, out string? content)
    {
        content = null;
        // Returning false here lets the caller report an ordinary unknown skill; any name with the
        // prefix counts as handled from this point on.
        if (!name.StartsWith(ConnectorPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Whatever follows the prefix, trimmed, is the app code. "rest-api-connectors/" with
        // nothing after it yields an empty code and gets the unknown-app message.
        string code = name[ConnectorPrefix.Length..].Trim();
        // An unknown code still returns true, with a pointer message as the body, so the caller
        // never falls through to its generic unknown-skill list.
        content = RouteTemplates.IsConnectorTemplate(code)
            ? RenderConnector(code)
            : $"Unknown REST API app '{code}'. Load the '{Name}' skill for the list of app codes.";
        return true;
    }

    private static string RenderConnector(string code)
    {
        string template = RouteTemplates.GetTemplate(code);
        (string templateCode, string metadata) = RouteTemplates.SplitTemplate(template);
        RouteTemplates.TemplateLicensing? licensing = RouteTemplates.GetTemplateLicensing(code);
        string[] requiredSecrets = RouteTemplates.GetRequiredSecrets(templateCode);
        StringBuilder builder = new();
        _ = builder.AppendLine($"# {Field(metadata, "NAME", code)} — REST API app `{code}`");
        _ = builder.AppendLine();
        // A missing DESCRIPTION gives an empty line rather than a placeholder, so the header
        // layout stays the same.
        _ = builder.AppendLine(Field(metadata, "DESCRIPTION", string.Empty));
        _ = builder.AppendLine();
        _ = builder.AppendLine($"- Category: {Field(metadata, "CATEGORY", "Other")}");
        _ = builder.AppendLine($"- Status: {Field(metadata, "STATUS", "beta")}");
        _ = builder.AppendLine($"- Docs: {Field(metadata, "DOCLINK", "n/a")}");
        _ = builder.AppendLine(requiredSecrets.Length is 0
            ? "- Broker secrets: none"
            : "- Broker secrets the user must set first: " + string.Join(", ", requiredSecrets.Select(s => "`" + s + "`")));
        if (licensing is not null)
        {
            // The slot count is shown only when the licensing record carries one; otherwise only
            // the tier is printed.
            string slots = licensing.ActionSlots is int count ? $", {count} action slot(s) as written" : string.Empty;
            _ = builder.AppendLine($"- Minimum license tier: {licensing.MinimumTier}{slots}");
        }
        _ = builder.AppendLine();
        _ = builder.AppendLine("Fill the `#…#` placeholders, keep `WITH TYPE REST_API`, and deploy with `create_lot` target `route` (DEFINE AGENT) or `deploy_lot` (MCP).");
        _ = builder.AppendLine("Load `lot-connector` (or `lot-connectors-reference` for every setting) before changing events or REST_API_CONFIG settings.");
        _ = builder.AppendLine();
        _ = builder.AppendLine("```");
        _ = builder.AppendLine(templateCode);
        _ = builder.AppendLine("```");
        return builder.ToString();
    }

    /// <summary>
    /// The full template is read and split again for each code, since only the metadata is kept
    /// here.
    /// </summary>
    private static string SplitMetadata(string code)
    {
        (_, string metadata) = RouteTemplates.SplitTemplate(RouteTemplates.GetTemplate(code));
        return metadata;
    }

    /// <summary>Pulls one field from a connector's leading metadata block, falling back when the block or field is absent.</summary>
    private static string Field(string metadata, string field, string fallback)
    {
        // A whitespace-only value counts as absent, so a blank field in the metadata still gets
        // the fallback.
        string value = RouteHandler.ExtractMetadataField(metadata, field);
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }
}
