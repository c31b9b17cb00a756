using System.Security.Cryptography;
using System.Text;

namespace TalroTix.Routes.AI
{
	/// <summary>
	/// Names for the MCP tool surface: the escaped MQTT topic segment for each tool, the
	/// tool topics, and the sanitised function name a connection offers an agent
	/// (<c>mcp__&lt;connection&gt;__&lt;tool&gt;</c>), capped in length with a hash suffix.
	/// </summary>
	public static class McpToolNames
	{
		/// <summary>Prefix of the function-call names a connection offers an agent.</summary>
		public const string FunctionPrefix = "mcp__";

		/// <summary>The length cap <see cref="FunctionName"/> hashes down to.</summary>
		public const int MaxFunctionNameLength = 64;

		/// <summary>
		/// Escapes a tool name for use as one MQTT topic level: tools are
		/// vendor-controlled strings that become the level of
		/// <c>$SYS/Calrorel/Routes/&lt;conn&gt;/Tools/&lt;t&gt;/…</c>, so <c>%</c>
		/// (the escape char itself), <c>/</c>, <c>+</c>, <c>#</c> and the
		/// <c>.</c> segment delimiter get percent-encoded -
		/// <see cref="UnescapeTopicSegment"/> reverses it. Names without these
		/// characters pass through unchanged.
		/// </summary>
		public static string EscapeTopicSegment(string name)
		{
			// A null name throws rather than producing a topic level, since every tool topic is
			// built from this result.
			ArgumentNullException.ThrowIfNull(name);
			// The common case needs no encoding - skip the builder and keep the
			// original string.
			if (name.AsSpan().IndexOfAny("%/+#.".AsSpan()) < 0) return name;
			// The extra capacity covers a few escapes; each escaped char grows the string by two,
			// so "a/b.c" becomes "a%2Fb%2Ec".
			var sb = new System.Text.StringBuilder(name.Length + 8);
			foreach (var c in name)
				sb.Append(c switch
				{
					'%' => "%25", '/' => "%2F", '+' => "%2B", '#' => "%23", '.' => "%2E",
					_ => c.ToString(),
				});
			return sb.ToString();
		}

		/// <summary>
		/// Reverses <see cref="EscapeTopicSegment"/>. Segments without escapes return
		/// as-is with no allocation; an unrecognised <c>%XX</c> falls through as literal.
		/// </summary>
		public static string UnescapeTopicSegment(string segment)
		{
			ArgumentNullException.ThrowIfNull(segment);
			if (segment.IndexOf('%', System.StringComparison.Ordinal) < 0) return segment;

			var sb = new System.Text.StringBuilder(segment.Length);
			for (int i = 0; i < segment.Length; i++)
			{
				// The bound requires two characters after '%', so a '%' in one of the last two
				// positions stays literal.
				if (segment[i] == '%' && i + 2 < segment.Length &&
					segment.Substring(i + 1, 2).ToUpperInvariant() switch
					{
						"25" => (char?)'%', "2F" => '/', "2B" => '+', "23" => '#', "2E" => '.',
						_ => null,
					} is { } decoded)
				{
					sb.Append(decoded);
					// Skips the two hex digits just consumed; the loop's own increment moves past
					// the '%'.
					i += 2;
				}
				else
				{
					// An unknown pair such as "%41" is copied one char at a time, so its digits
					// still reach the output unchanged.
					sb.Append(segment[i]);
				}
			}
			return sb.ToString();
		}

		/// <summary>The topic under which a connection's tools live.</summary>
		public static string ToolsTopic(string connection) =>
			"$SYS/Calrorel/Routes/" + connection + "/Tools";

		/// <summary>The topic of one tool of a connection, with the tool name escaped
		/// as one topic level.</summary>
		public static string ToolTopic(string connection, string tool) =>
			$"{ToolsTopic(connection)}/{EscapeTopicSegment(tool)}";

		/// <summary><c>…/Tools/&lt;t&gt;/Capability</c>: the tool's presence record.</summary>
		public static string CapabilityTopic(string connection, string tool) =>
			$"{ToolTopic(connection, tool)}/Capability";

		/// <summary><c>…/Tools/&lt;t&gt;/Call</c>: the command topic. Calling the tool
		/// is authorised as <c>PublishSys</c> on it.</summary>
		public static string CallTopic(string connection, string tool) =>
			$"{ToolTopic(connection, tool)}/Call";

		// ---- agent-facing function names (mcp__<connection>__<tool>) ----

		/// <summary>The function name an agent calls this tool by:
		/// <code>mcp__&lt;conn&gt;__&lt;tool&gt;</code> with every
		/// character outside <c>[0-9A-Za-z_-]</c> mapped to <c>_</c> (vendor tool names
		/// may carry characters no agent service accepts) and the whole name capped at
		/// <see cref="MaxFunctionNameLength"/>. When a character had to be replaced or
		/// the name is too long, it is cut and given an 8-hex-digit hash of the raw
		/// connection and tool, so two names that share a 55-character prefix cannot
		/// collide. A name that needed no replacement and fits the cap is returned
		/// unchanged.</summary>
		public static string FunctionName(string connection, string tool)
		{
			ArgumentNullException.ThrowIfNull(connection);
			ArgumentNullException.ThrowIfNull(tool);

			bool changed = false;
			// The shared flag means a replacement in either component forces the hashed form for
			// the whole name.
			var name = FunctionPrefix + Sanitize(connection, ref changed) + "__" + Sanitize(tool, ref changed);
			if (!changed && name.Length <= MaxFunctionNameLength)
				return name;

			// The hash is over the raw, unsanitised inputs joined by a newline, so "a.b"/"c" and
			// "a_b"/"c" sanitise alike but hash differently.
			var hash = Convert.ToHexStringLower(SHA256.HashData(
				Encoding.UTF8.GetBytes(connection + "\n" + tool))).Substring(0, 8);
			// 64 minus 8 hash digits minus one underscore leaves 55 kept characters; a short name
			// that only needed a replacement is kept whole, and the result never exceeds 64.
			int keep = Math.Min(name.Length, MaxFunctionNameLength - hash.Length - 1);
			return name.Substring(0, keep) + "_" + hash;
		}

		/// <summary>Maps every char outside <c>[0-9A-Za-z_-]</c> to <c>_</c>, raising
		/// <paramref name="changed"/> for each substitution (and for an empty component).</summary>
		private static string Sanitize(string value, ref bool changed)
		{
			var sb = new StringBuilder(value.Length);
			foreach (var c in value)
			{
				if (char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')
				{
					sb.Append(c);
				}
				else
				{
					sb.Append('_');
					changed = true;
				}
			}
			// An empty component becomes a single '_' and counts as a change, so "mcp____x" cannot
			// come from an empty connection without a hash.
			if (sb.Length == 0)
			{
				changed = true;
				sb.Append('_');
			}
			return sb.ToString();
		}

		/// <summary>Splits a qualified <c>connection.tool</c> name at the first dot.
		/// Returns false when the name is empty or either part would be empty.</summary>
		public static bool TrySplit(string qualified, out string connection, out string tool)
		{
			// Out values are empty strings on every false return, never null.
			connection = tool = string.Empty;
			if (string.IsNullOrEmpty(qualified)) return false;
			int sep = qualified.IndexOf('.', System.StringComparison.Ordinal);
			// A leading dot or a trailing dot yields false; further dots stay in the tool part, so
			// "a.b.c" splits into "a" and "b.c".
			if (sep <= 0 || sep == qualified.Length - 1) return false;

			connection = qualified.Substring(0, sep);
			tool = qualified.Substring(sep + 1);
			return true;
		}
	}
}
