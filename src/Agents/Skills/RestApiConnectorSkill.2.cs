using System.Text;
using TalroTix.Routes;

namespace TalroTix.Agents.Skills;

/// <summary>
/// The rest-api-connectors skill view over the bundled app catalogue: embedded prose plus
/// an apps-by-category section appended at catalogue time, and a per-code loader serving an
/// app's full template and setup notes on <c>load-skill rest-api-connectors/&lt;code&gt;</c>.
/// </summary>
/// <remarks>
/// The catalogue appended here is rendered from
/// <see cref="RouteTemplates.GetConnectorTemplateTypes"/>, and a per-code load is only
/// served for codes <see cref="RouteTemplates.IsConnectorTemplate"/> accepts.
/// </remarks>
internal static class RestApiConnectorSkill
{
	public const string Name = "rest-api-connectors";
	private const string ConnectorPrefix = "rest-api-connectors/";

	/// <summary>
	/// Appends the apps-by-category section to the skill's prose: every catalogued app
	/// with its name, grouped by the metadata's CATEGORY field. Null when the app
	/// catalogue is empty.
	/// </summary>
	public static AgentSkill? WithCatalogue(AgentSkill prose)
	{
		string[] codes = RouteTemplates.GetConnectorTemplateTypes();
		// An empty catalogue yields null, and the catalogue loader then drops the skill rather
		// than offering prose with no apps.
		if (codes.Length == 0) return null;

		var apps = codes
			.Select(code => (code, metadata: SplitMetadata(code)))
			.Select(app => (
				app.code,
				name: Field(app.metadata, "NAME", app.code),
				category: Field(app.metadata, "CATEGORY", "Other")))
			.ToList();

		// Trailing newlines are trimmed first so that exactly one blank line separates the prose
		// from the appended section.
		var content = new StringBuilder(prose.Content.TrimEnd('\n'));
		content.AppendLine();
		content.AppendLine();
		content.AppendLine("## Apps by category");
		// Categories and names are sorted ordinally and case-insensitively respectively, so the
		// rendered list stays the same between runs whatever order the catalogue returns.
		foreach (var group in apps.GroupBy(app => app.category).OrderBy(g => g.Key, StringComparer.Ordinal))
		{
			content.AppendLine();
			content.AppendLine($"### {group.Key}");
			foreach (var app in group.OrderBy(a => a.name, StringComparer.OrdinalIgnoreCase))
				content.AppendLine($"- `{app.code}` — {app.name}");
		}
		return prose with { Content = content.ToString() };
	}

	/// <summary>
	/// Resolves <c>rest-api-connectors/&lt;code&gt;</c> to the app's full template and
	/// setup notes. False for any other name; an unknown code is reported in-band so
	/// the agent learns where to find the valid list rather than seeing a bare refusal.
	/// </summary>
	public static bool TryLoadConnector(string name, out string? content)
	{
		content = null;
		// The prefix match ignores case, so "REST-API-Connectors/x" also reaches this loader; the
		// code after the slash is passed on with only its surrounding whitespace trimmed.
		if (!name.StartsWith(ConnectorPrefix, StringComparison.OrdinalIgnoreCase)) return false;

		string code = name[ConnectorPrefix.Length..].Trim();
		// An unknown code still returns true, with a message as the content, so the caller shows
		// this hint instead of its generic unknown-skill list.
		content = RouteTemplates.IsConnectorTemplate(code)
			? RenderConnector(code)
			: $"Unknown REST API app '{code}'. Load the '{Name}' skill for the list of app codes.";
		return true;
	}

	/// <summary>
	/// The per-code render: the template with its setup notes as metadata, plus the
	/// licensing cells from <see cref="RouteTemplates.GetTemplateLicensing"/> when there
	/// are any.
	/// </summary>
	private static string RenderConnector(string code)
	{
		string template = RouteTemplates.GetTemplate(code);
		(string body, string metadata) = RouteTemplates.SplitTemplate(template);

		// Missing or blank fields fall back to defaults, so a template without metadata still
		// renders: the name falls back to the code and the status to "beta".
		string name = Field(metadata, "NAME", code);
		string category = Field(metadata, "CATEGORY", "Other");
		string status = Field(metadata, "STATUS", "beta");
		string docs = Field(metadata, "DOCLINK", "n/a");
		string[] secrets = RouteTemplates.GetRequiredSecrets(body);

		var summary = new StringBuilder();
		summary.AppendLine($"# {name} — REST API app `{code}`");
		summary.AppendLine();
		summary.AppendLine(Field(metadata, "DESCRIPTION", string.Empty));
		summary.AppendLine();
		summary.AppendLine($"- Category: {category}");
		summary.AppendLine($"- Status: {status}");
		summary.AppendLine($"- Docs: {docs}");
		// Secrets are read from the template body, so the list follows whatever placeholders the
		// body actually contains.
		summary.AppendLine(secrets.Length == 0
			? "- Broker secrets: none"
			: "- Broker secrets the user must set first: " +
			  string.Join(", ", secrets.Select(s => "`" + s + "`")));

		var licensing = RouteTemplates.GetTemplateLicensing(code);
		if (licensing is not null)
		{
			// The slot count is shown only when licensing declares one; otherwise just the tier is
			// printed.
			string actionSlots = licensing.ActionSlots is { } slots
				? $", {slots} action slot(s) as written"
				: string.Empty;
			summary.AppendLine(
				$"- Minimum license tier: {licensing.MinimumTier}{actionSlots}");
		}

		summary.AppendLine();
		summary.AppendLine(
			"Fill the `#…#` placeholders, keep `WITH TYPE REST_API`, and deploy with " +
			"`create_lot` target `route` (DEFINE AGENT) or `deploy_lot` (MCP).");
		summary.AppendLine(
			"Load `lot-routes` before changing events or REST_API_CONFIG settings.");
		summary.AppendLine();
		summary.AppendLine("```");
		summary.AppendLine(body);
		summary.AppendLine("```");
		return summary.ToString();
	}

	/// <summary>The template's metadata block for <paramref name="code"/>.</summary>
	private static string SplitMetadata(string code)
		=> RouteTemplates.SplitTemplate(RouteTemplates.GetTemplate(code)).Metadata;

	/// <summary>
	/// A metadata field read through <see cref="RouteHandler.ExtractMetadataField"/>, or
	/// <paramref name="fallback"/> when it is missing or blank.
	/// </summary>
	private static string Field(string metadata, string field, string fallback)
	{
		string value = RouteHandler.ExtractMetadataField(metadata, field);
		return string.IsNullOrWhiteSpace(value) ? fallback : value;
	}
}
