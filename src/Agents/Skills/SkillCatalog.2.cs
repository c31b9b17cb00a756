using System.Reflection;
using System.Text;
using Serilog;

namespace TalroTix.Agents.Skills;

/// <summary>
/// A unit of broker know-how an agent pulls into context with
/// <c>broker__load_skill</c>: prose only, no tools.
/// </summary>
public sealed record AgentSkill(string Name, string Description, string Content);

/// <summary>
/// The broker's bundled agent skills, embedded in the assembly at
/// <c>Agents/Skills/*.md</c> with <c>name</c> and <c>description</c> frontmatter.
/// Content is compiled in, so there is no path resolution anywhere.
/// </summary>
public static class SkillCatalog
{
	private const string ResourceSuffixMarker = ".Agents.Skills.";

	/// <summary>The loaded skills, by name.</summary>
	private static readonly Dictionary<string, AgentSkill> Skills = Load();

	public static IReadOnlyDictionary<string, AgentSkill> GetAll() => Skills;

	/// <summary>
	/// The full content of <paramref name="name"/>, or an in-band "unknown skill" message
	/// naming the valid ones so agents self-correct instead of failing.
	/// </summary>
	public static string LoadSkill(string name)
		=> Skills.TryGetValue(name, out var skill)
			? skill.Content
			: RestApiConnectorSkill.TryLoadConnector(name, out var connectorContent)
				? connectorContent!
				: $"Unknown skill '{name}'. Available skills: " +
			  string.Join(", ", Skills.Keys.Order());

	/// <summary>
	/// The skill catalogue rendered for the agent prompt: one bullet per name and
	/// one-line description, in stable order.
	/// </summary>
	public static string GetSkillList()
	{
		var result = new StringBuilder();
		foreach (var skill in Skills.Values.OrderBy(s => s.Name, StringComparer.Ordinal))
			result.AppendLine($"- {skill.Name}: {skill.Description}");

		return result.ToString();
	}

	/// <summary>
	/// Reads every embedded <c>Agents/Skills/*.md</c> resource, parses its frontmatter,
	/// and indexes by name. A resource that does not parse is skipped, one declaring
	/// unknown audience values logs a warning, and only skills meant for the broker
	/// are kept.
	/// </summary>
	private static Dictionary<string, AgentSkill> Load()
	{
		var assembly = Assembly.GetExecutingAssembly();
		var loaded = new Dictionary<string, AgentSkill>(StringComparer.Ordinal);

		foreach (string resource in assembly.GetManifestResourceNames())
			if (resource.Contains(ResourceSuffixMarker, StringComparison.Ordinal) &&
				resource.EndsWith(".md", StringComparison.Ordinal))
				using (Stream? stream = assembly.GetManifestResourceStream(resource))
				{
					if (stream is null) continue;
					using var reader = new StreamReader(stream);
					var skill = Parse(reader.ReadToEnd(), out SkillAudience skillAudience, out var unknownAudience);
					if (skill is not null && unknownAudience.Count > 0)
						Log.Warning(
							"Skill {Skill} declares unknown audience value(s) {Unknown}; " +
							"expected broker and/or external",
							skill.Name, string.Join(", ", unknownAudience));
					// A skill whose audience is only External is parsed but not kept, so broker
					// agents never see it.
					if (skill is not null && skillAudience.HasFlag(SkillAudience.Broker))
						loaded[skill.Name] = skill;
				}

		// Appends the live app catalogue to the embedded skill's prose; an empty
		// catalogue drops the skill.
		if (loaded.TryGetValue(RestApiConnectorSkill.Name, out var connectorSkill))
		{
			var enriched = RestApiConnectorSkill.WithCatalogue(connectorSkill);
			// The enriched copy replaces the embedded prose under the same name; a null result
			// means an empty catalogue and removes the skill.
			if (enriched is not null) loaded[enriched.Name] = enriched;
			else loaded.Remove(RestApiConnectorSkill.Name);
		}

		return loaded;
	}

	internal static AgentSkill? Parse(string raw, out SkillAudience audience)
		=> Parse(raw, out audience, out _);

	/// <summary>
	/// Parses a skill file's <c>---</c> frontmatter. Unknown keys are ignored. When
	/// <c>audience</c> is declared but contains no recognised value, the skill falls back
	/// to <see cref="SkillAudience.Broker"/>.
	/// </summary>
	internal static AgentSkill? Parse(string raw, out SkillAudience audience, out IReadOnlyList<string> unknownAudience)
	{
		audience = SkillAudience.Broker;
		unknownAudience = Array.Empty<string>();
		// CRLF is normalised first so the "---\n" delimiters also match files saved with Windows
		// line endings.
		string text = raw.Replace("\r\n", "\n", StringComparison.Ordinal);
		if (!text.StartsWith("---\n", StringComparison.Ordinal)) return null;

		// The search starts at index 4, just after the opening "---\n", so the opening delimiter
		// cannot be taken as the closing one.
		int closeIndex = text.IndexOf("\n---\n", 4, StringComparison.Ordinal);
		if (closeIndex < 0) return null;

		string? name = null, description = null;
		foreach (string line in text.Substring(4, closeIndex - 4).Split('\n'))
		{
			int colon = line.IndexOf(':', StringComparison.Ordinal);
			// A colon at index 0 means an empty key, so such lines are skipped along with lines
			// that have no colon.
			if (colon <= 0) continue;
			string key = line[..colon].Trim(), value = line[(colon + 1)..].Trim();
			if (key.Equals("name", StringComparison.Ordinal)) name = value;
			else if (key.Equals("description", StringComparison.Ordinal)) description = value;
			else if (key.Equals("audience", StringComparison.Ordinal)) audience = ParseAudience(value, out unknownAudience);
		}

		return string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(description)
			? null
			: new AgentSkill(name, description, text[(closeIndex + 5)..].TrimStart('\n'));
	}

	/// <summary>
	/// Resolves the comma-separated <c>audience</c> frontmatter value; multi-flag lists can
	/// grant both surfaces at once. Unknown values are exposed through
	/// <paramref name="unknown"/> so callers can surface them.
	/// </summary>
	internal static SkillAudience ParseAudience(string value, out IReadOnlyList<string> unknown)
	{
		var parsed = SkillAudience.None;
		var unknownValues = new List<string>();
		// Accepts both "broker, external" and "[broker, external]"; empty entries are dropped and
		// each entry is trimmed.
		foreach (string part in value.Trim('[', ']').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			if (part.Equals(nameof(SkillAudience.Broker), StringComparison.OrdinalIgnoreCase))
				parsed |= SkillAudience.Broker;
			else if (part.Equals(nameof(SkillAudience.External), StringComparison.OrdinalIgnoreCase))
				parsed |= SkillAudience.External;
			else
				unknownValues.Add(part);
		}

		unknown = unknownValues;
		// When nothing is recognised, including an empty value, the audience falls back to Broker,
		// so a typo does not hide the skill from broker agents.
		return parsed == SkillAudience.None ? SkillAudience.Broker : parsed;
	}
}
