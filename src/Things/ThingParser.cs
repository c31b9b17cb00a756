/*
 * Parses a text submission of DEFINE THING blocks into ThingDefinition objects plus error
 * diagnostics, reporting problems instead of stopping at the first one. Parse splits the payload
 * into SourceLine records, groups each unindented line with the blank and indented lines after it,
 * and passes groups whose header reads DEFINE THING to a BlockParser; any other group becomes an
 * error. BlockParser tokenizes each line with HeaderToken.Scan, keeps at most one WITH clause open
 * at a time, and appends to the diagnostics list it shares with Parse. Deduplicate then keeps the
 * first definition of each Thing name.
 */
using System.Text.RegularExpressions;
using TalroTix.Commands;

namespace TalroTix.Things;

public static class ThingParser
{
	/// <summary>
	/// One tab or this many spaces make one indent level; SourceLine.IndentLevel and
	/// EntityBuilder.Add both depend on it, so changing it moves which lines count as nested.
	/// </summary>
	private const int SpacesPerIndentLevel = 4;

	/// <summary>
	/// Maps a clause keyword to its kind. ROUTE and CONNECTOR both map to Route, so they behave
	/// alike everywhere, including sharing a name namespace in Validate.
	/// </summary>
	internal static readonly IReadOnlyDictionary<string, ThingClauseKind> EntityKeywords =
		new Dictionary<string, ThingClauseKind>(StringComparer.Ordinal)
		{
			["ROUTE"] = ThingClauseKind.Route,
			["CONNECTOR"] = ThingClauseKind.Route,
			["MODEL"] = ThingClauseKind.Model,
			["ACTION"] = ThingClauseKind.Action,
			["RULE"] = ThingClauseKind.Rule,
			["AGENT"] = ThingClauseKind.Agent,
			["PANEL"] = ThingClauseKind.Panel
		};

	/// <summary>
	/// A template may not declare any of these names. A root may set only path, and instance or OF
	/// arguments may not pass thing or parent.
	/// </summary>
	internal static readonly IReadOnlySet<string> ReservedParamNames =
		new HashSet<string>(StringComparer.Ordinal) { "path", "thing", "parent" };

	private static readonly Regex IdentifierPattern = new(
		"^[A-Za-z_][A-Za-z0-9_]*$",
		RegexOptions.Compiled | RegexOptions.CultureInvariant);

	/// <summary>
	/// Accepts an optional minus sign and digits with an optional fraction, such as -3 or 2.50. It
	/// rejects forms such as +3, .5 or 1e3.
	/// </summary>
	private static readonly Regex NumberPattern = new(
		"^-?\\d+(?:\\.\\d+)?$",
		RegexOptions.Compiled | RegexOptions.CultureInvariant);

	/// <summary>
	/// After WITH on a depth-1 line, these words open a new clause. Any other word there leaves the
	/// line to the currently open clause or to an error.
	/// </summary>
	private static readonly HashSet<string> ClauseWords =
		new(StringComparer.Ordinal) { "PARAM", "THING", "ROUTE", "CONNECTOR", "MODEL", "ACTION", "RULE", "AGENT", "PANEL" };

	internal static bool IsIdentifier(string text) => text != null && IdentifierPattern.IsMatch(text);

	public static ThingParseResult Parse(string payload)
	{
		// A null payload is treated as empty. That still yields one blank line, so the loop ends
		// cleanly with no definitions and no diagnostics.
		var lines = SourceLine.Split(payload ?? string.Empty);
		var diagnostics = new List<ThingDiagnostic>();
		var definitions = new List<(ThingDefinition Definition, string Source)>();
		var index = 0;
		// Suppresses cascading errors: after a rejected group, the next non-DEFINE group is
		// skipped silently. Blank lines do not reset this flag.
		var afterRejectedDeclaration = false;

		while (index < lines.Count)
		{
			var line = lines[index];
			if (line.IsBlank)
			{
				index++;
				continue;
			}

			var end = index + 1;
			// The group runs until the next non-blank line at level 0. Three leading spaces still
			// count as level 0, so such a line starts a new group.
			while (end < lines.Count && (lines[end].IsBlank || lines[end].Level > 0))
				end++;

			var header = HeaderToken.Scan(line.Code);
			// The Level check matters only for the very first group, which can start indented. In
			// that case it is reported instead of parsed.
			var isHeader = line.Level == 0 && header.Count >= 2 && header[0].Is("DEFINE") && header[1].Is("THING");

			if (isHeader)
			{
				var block = new BlockParser(payload ?? string.Empty, lines, index, end, header, diagnostics);
				var definition = block.Parse();
				// A null result means the header was rejected. Its indented lines are consumed
				// here and produce no further diagnostics.
				if (definition.HasValue)
					definitions.Add(definition.Value);
			}
			else if (!afterRejectedDeclaration || header.Count > 0 && header[0].Is("DEFINE"))
			{
				diagnostics.Add(Error(null, null, line.Number, line.IndentWidth + 1,
					$"only DEFINE THING declarations are accepted here; found '{Preview(line.Code)}'"));
			}

			afterRejectedDeclaration = !isHeader;
			index = end;
		}

		// Definitions are deduplicated only after every block is parsed, so diagnostics appear in
		// line order followed by any duplicate-name errors.
		return new ThingParseResult(Deduplicate(definitions, diagnostics), diagnostics);
	}

	private static List<ThingDefinition> Deduplicate(
		List<(ThingDefinition Definition, string Source)> definitions,
		List<ThingDiagnostic> diagnostics)
	{
		var result = new List<ThingDefinition>();
		var seen = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var entry in definitions)
		{
			// Source is the block's comment-free, blank-free code. A repeat that differs only in
			// comments or blank lines is dropped silently, while any other difference is reported
			// as an error; in both cases only the first definition is kept.
			if (seen.TryGetValue(entry.Definition.Name, out var previous))
			{
				if (!string.Equals(previous, entry.Source, StringComparison.Ordinal))
					diagnostics.Add(Error(entry.Definition.Name, null, entry.Definition.Line, entry.Definition.Column,
						$"Thing '{entry.Definition.Name}' is defined twice in one submission with different bodies"));
				continue;
			}

			seen[entry.Definition.Name] = entry.Source;
			result.Add(entry.Definition);
		}

		return result;
	}

	private static string Preview(string code)
	{
		var text = code.Trim();
		// Keeps error messages short. A line of 75 characters is cut to its first 60, followed by
		// an ellipsis.
		return text.Length > 60 ? text[..60] + "…" : text;
	}

	/// <summary>
	/// Each diagnostic produced by this parser has Error severity.
	/// </summary>
	private static ThingDiagnostic Error(string thing, string clause, int line, int column, string message) =>
		new(thing, null, clause, line, column, message, ThingDiagnosticSeverity.Error);

	/// <summary>A physical line split on '\n'. Code is the line with inline comments removed.</summary>
	internal sealed record SourceLine(int Number, int Start, int End, string Raw, string Code, int Level, int IndentWidth)
	{
		/// <summary>
		/// Start and End are offsets into the payload, with End excluding any trailing '\r'. Level
		/// counts indent steps, and IndentWidth counts raw leading tabs and spaces.
		/// </summary>
		public bool IsBlank => Code.Length == 0 || string.IsNullOrWhiteSpace(Code);

		public static List<SourceLine> Split(string payload)
		{
			var lines = new List<SourceLine>();
			var start = 0;
			var number = 1;
			while (start <= payload.Length)
			{
				var newline = payload.IndexOf('\n', start);
				var end = newline < 0 ? payload.Length : newline;
				var contentEnd = end > start && payload[end - 1] == '\r' ? end - 1 : end;
				var raw = payload[start..contentEnd];
				lines.Add(new SourceLine(number, start, contentEnd, raw,
					MqttCommandParser.StripInlineCommentsFromLine(raw), IndentLevel(raw), LeadingWhitespace(raw)));
				if (newline < 0)
					break;
				start = newline + 1;
				number++;
			}

			return lines;
		}

		private static int IndentLevel(string raw)
		{
			var tabs = 0;
			var spaces = 0;
			// Tabs and spaces may be mixed in any order before the first other character. "\t  x"
			// gives 1 + 2/4 = level 1, and "      x" gives 6/4 = level 1.
			foreach (var ch in raw)
			{
				if (ch == '\t') { tabs++; continue; }
				if (ch == ' ') { spaces++; continue; }
				break;
			}

			return tabs + spaces / SpacesPerIndentLevel;
		}

		private static int LeadingWhitespace(string raw)
		{
			var count = 0;
			while (count < raw.Length && (raw[count] == ' ' || raw[count] == '\t'))
				count++;
			return count;
		}
	}

	internal enum HeaderTokenKind { Word, String, Unterminated }

	internal sealed record HeaderToken(HeaderTokenKind Kind, string Text, int Start, int End)
	{
		public bool Is(string word) => Kind == HeaderTokenKind.Word && string.Equals(Text, word, StringComparison.Ordinal);
		/// <summary>
		/// A quoted token counts as a name, but TryName still requires it to be a valid identifier.
		/// </summary>
		public bool IsName => Kind is HeaderTokenKind.Word or HeaderTokenKind.String;
		public bool IsNumber => Kind == HeaderTokenKind.Word && NumberPattern.IsMatch(Text);

		public static List<HeaderToken> Scan(string code)
		{
			var result = new List<HeaderToken>();
			var index = 0;
			while (index < code.Length)
			{
				if (char.IsWhiteSpace(code[index]))
				{
					index++;
					continue;
				}

				var start = index;
				// Start and End are 0-based offsets into the code string, with End exclusive. For
				// a string token they include both quotes, while Text excludes them.
				if (code[index] == '"')
				{
					index++;
					while (index < code.Length && code[index] != '"')
						index += code[index] == '\\' && index + 1 < code.Length ? 2 : 1;
					if (index >= code.Length)
					{
						// An unterminated quote takes the rest of the line as one token, and
						// scanning stops there.
						result.Add(new HeaderToken(HeaderTokenKind.Unterminated, code[(start + 1)..], start, code.Length));
						break;
					}

					result.Add(new HeaderToken(HeaderTokenKind.String, code[(start + 1)..index], start, index + 1));
					index++;
					continue;
				}

				// A word also ends at a quote, so abc"def" yields the Word abc followed by the
				// String def.
				while (index < code.Length && !char.IsWhiteSpace(code[index]) && code[index] != '"')
					index++;
				result.Add(new HeaderToken(HeaderTokenKind.Word, code[start..index], start, index));
			}

			return result;
		}
	}

	/// <summary>Reads one DEFINE THING block: the header and its indented clauses.</summary>
	private sealed class BlockParser
	{
		/// <summary>
		/// The parser is single-use: the fields below collect this block's results, and the flags
		/// record which open clause or skip mode applies to the next line.
		/// </summary>
		private readonly string _payload;
		private readonly List<SourceLine> _lines;
		private readonly int _start;
		private readonly int _end;
		private readonly List<HeaderToken> _header;
		private readonly List<ThingDiagnostic> _diagnostics;
		private readonly List<ThingParam> _params = new();
		private readonly List<ThingInstanceClause> _instances = new();
		private readonly List<ThingEntityClause> _clauses = new();

		/// <summary>
		/// _skipNested ignores level 2 and deeper lines after a rejected clause. _skipEntityBody
		/// ignores every indented non-clause line. _reported blocks the "no clauses" error once any
		/// other error exists.
		/// </summary>
		private bool _isTemplate;
		private string _of;
		private string _name = string.Empty;
		private EntityBuilder _entity;
		private InstanceBuilder _instance;
		private bool _skipNested;
		private bool _skipEntityBody;
		private bool _reported;

		public BlockParser(string payload, List<SourceLine> lines, int start, int end,
			List<HeaderToken> header, List<ThingDiagnostic> diagnostics)
		{
			_payload = payload;
			_lines = lines;
			_start = start;
			_end = end;
			_header = header;
			_diagnostics = diagnostics;
		}

		private bool IsPlainRoot => !_isTemplate && _of == null;

		public (ThingDefinition Definition, string Source)? Parse()
		{
			var header = _lines[_start];
			if (!ParseHeader(header))
				return null;

			for (var index = _start + 1; index < _end; index++)
			{
				var line = _lines[index];
				if (line.IsBlank)
					continue;
				ParseLine(line);
			}

			// The last clause has no following clause to close it, so it must be flushed before
			// Validate counts clauses and checks names.
			Flush();
			Validate(header);

			// Trailing blank lines are excluded, so RawSource ends at the last non-blank line's
			// content.
			var last = _start;
			for (var index = _end - 1; index > _start; index--)
			{
				if (!_lines[index].IsBlank)
				{
					last = index;
					break;
				}
			}

			var rawSource = _payload[header.Start..(_lines[last].End)];
			var source = string.Join('\n', _lines.Skip(_start).Take(last - _start + 1).Where(l => !l.IsBlank).Select(l => l.Code));
			// The definition is returned even when body lines were reported, so callers must check
			// the diagnostics and not only the result.
			var definition = new ThingDefinition(_name, _isTemplate, _of, _params, _instances, _clauses,
				rawSource, header.Number, header.IndentWidth + 1);
			return (definition, source);
		}

		private bool ParseHeader(SourceLine line)
		{
			var tokens = _header;
			// Tokens 0 and 1 were already matched as DEFINE THING by Parse.
			var i = 2;
			if (i < tokens.Count && tokens[i].Is("TEMPLATE"))
			{
				_isTemplate = true;
				i++;
			}

			if (i >= tokens.Count)
			{
				Report(line, 1, _isTemplate ? "expected a Thing name after DEFINE THING TEMPLATE" : "expected a Thing name after DEFINE THING");
				return false;
			}

			// This check only rejects a quoted "TEMPLATE". A bare TEMPLATE word was already taken
			// as the template flag, so "DEFINE THING TEMPLATE" fails earlier for lack of a name.
			if (!TryName(tokens[i], out var name) || name == "TEMPLATE")
			{
				Report(line, tokens[i], $"invalid Thing name '{tokens[i].Text}': names must match [A-Za-z_][A-Za-z0-9_]* and cannot be TEMPLATE");
				return false;
			}

			_name = name;
			i++;
			if (i == tokens.Count)
				return true;

			// OF must be followed by exactly one more token. "DEFINE THING Kitchen OF Room" sets
			// _of to Room, whereas "Kitchen OF" or "Kitchen OF Room x" is reported as malformed.
			if (tokens[i].Is("OF") && i + 2 == tokens.Count)
			{
				if (_isTemplate)
				{
					Report(line, tokens[i], "a template cannot use OF; DEFINE THING <root> OF <template> declares a root");
					return false;
				}

				if (!TryName(tokens[i + 1], out var of))
				{
					Report(line, tokens[i + 1], $"invalid template name '{tokens[i + 1].Text}'");
					return false;
				}

				_of = of;
				return true;
			}

			Report(line, tokens[i], $"malformed DEFINE THING header: unexpected '{tokens[i].Text}'");
			return false;
		}

		private void ParseLine(SourceLine line)
		{
			var tokens = HeaderToken.Scan(line.Code);
			var isClause = tokens.Count >= 2 && tokens[0].Is("WITH") && tokens[1].Kind == HeaderTokenKind.Word && ClauseWords.Contains(tokens[1].Text);

			if (line.Level == 1 && isClause)
			{
				// A new depth-1 clause closes whatever was open before it.
				Flush();
				StartClause(line, tokens);
				return;
			}

			// The order of these checks matters. An open entity absorbs every indented line except
			// a depth-1 clause, including deeper WITH lines, so its body may contain its own
			// syntax.
			if (_entity != null && line.Level >= 1)
			{
				_entity.Add(line);
				return;
			}

			if (_skipEntityBody && line.Level >= 1)
				return;

			if (_skipNested && line.Level >= 2)
				return;

			// Instance arguments must sit exactly one level below the WITH THING line. A level-3
			// line falls through to the unexpected-line error.
			if (_instance != null && line.Level == 2)
			{
				if (tokens.Count >= 2 && tokens[0].Is("WITH") && tokens[1].Is("PARAM"))
					ParseArgument(line, tokens, _instance.Arguments);
				else
					Report(line, line.IndentWidth + 1, "only WITH PARAM arguments are allowed under WITH THING");
				return;
			}

			Report(line, line.IndentWidth + 1, $"unexpected line in DEFINE THING {_name}: '{Preview(line.Code)}'");
		}

		private void StartClause(SourceLine line, List<HeaderToken> tokens)
		{
			// Every clause starts fresh: skip modes from a rejected previous clause do not carry
			// over.
			_skipNested = false;
			_skipEntityBody = false;
			var keyword = tokens[1].Text;

			if (keyword == "PARAM")
			{
				// In a root declared OF a template, WITH PARAM passes an argument to that
				// template, so no AS kind is allowed and a value is required.
				if (_of != null)
					ParseArgument(line, tokens, null);
				else
					ParseParam(line, tokens);
				return;
			}

			if (_of != null)
			{
				Report(line, line.IndentWidth + 1, $"DEFINE THING {_name} OF {_of} accepts only WITH PARAM arguments");
				// After a rejected WITH THING, only its level-2 arguments are skipped. After a
				// rejected entity clause, its entire body is skipped.
				_skipEntityBody = keyword != "THING";
				_skipNested = true;
				return;
			}

			if (keyword == "THING")
			{
				ParseInstance(line, tokens);
				return;
			}

			ParseEntity(line, tokens, keyword);
		}

		// WITH PARAM <name> [AS <kind>] [<quoted value>|<number>]
		private void ParseParam(SourceLine line, List<HeaderToken> t)
		{
			var column = line.IndentWidth + 1;
			if (t.Count < 3 || t[2].Kind != HeaderTokenKind.Word || !IsIdentifier(t[2].Text))
			{
				Report(line, column, "malformed WITH PARAM: expected WITH PARAM <name> [AS <kind>] [value] with an identifier name");
				return;
			}

			var name = t[2].Text;
			var i = 3;
			ThingClauseKind? referenceKind = null;
			if (i < t.Count && t[i].Is("AS"))
			{
				if (i + 1 >= t.Count || t[i + 1].Kind != HeaderTokenKind.Word)
				{
					Report(line, t[i], "malformed WITH PARAM: AS needs a kind (ROUTE, CONNECTOR, MODEL, ACTION, AGENT or PANEL)");
					return;
				}

				var word = t[i + 1].Text;
				// RULE is a valid clause keyword, but it is not allowed as a parameter reference
				// kind.
				if (word == "RULE")
				{
					Report(line, t[i + 1], $"param '{name}' cannot be AS RULE: rules have no reference sites");
					return;
				}

				if (!EntityKeywords.TryGetValue(word, out var kind))
				{
					Report(line, t[i + 1], $"malformed WITH PARAM: unknown reference kind '{word}'");
					return;
				}

				referenceKind = kind;
				i += 2;
			}

			string value = null;
			if (i < t.Count)
			{
				if (!TryValue(line, t[i], allowPlaceholders: false, out value))
					return;
				i++;
			}

			if (i < t.Count)
			{
				Report(line, t[i], $"malformed WITH PARAM: unexpected '{t[i].Text}'");
				return;
			}

			// Only a non-template may set path, and only without AS. Every other reserved use is
			// rejected.
			if (ReservedParamNames.Contains(name))
			{
				if (!_isTemplate && name == "path" && referenceKind == null)
				{
					// WITH PARAM path <value> is the root's storage path override: allowed.
				}
				else
				{
					Report(line, t[2], _isTemplate
						? $"a template cannot declare '{name}': path, thing and parent are reserved"
						: $"'{name}' is reserved; a root may set only path");
					return;
				}
			}

			// Templates may leave out a value, which makes the param a declaration without a
			// default. A plain root must give one.
			if (IsPlainRoot && value == null)
			{
				Report(line, column, $"param '{name}' needs a value: every WITH PARAM in a root sets a value");
				return;
			}

			// When a name repeats, the first declaration wins and the later line is reported.
			if (_params.Any(p => p.Name == name))
			{
				Report(line, t[2], $"param '{name}' is declared twice");
				return;
			}

			_params.Add(new ThingParam(name, value, referenceKind, line.Number, column));
		}

		// WITH PARAM <name> <quoted value>|<number>
		private void ParseArgument(SourceLine line, List<HeaderToken> t, List<ThingArgument> target)
		{
			var column = line.IndentWidth + 1;
			if (t.Count < 3 || t[2].Kind != HeaderTokenKind.Word || !IsIdentifier(t[2].Text) || (t.Count > 3 && t[3].Is("AS")))
			{
				Report(line, column, "malformed WITH PARAM argument: expected WITH PARAM <name> <value>");
				return;
			}

			var name = t[2].Text;
			if (t.Count == 3)
			{
				Report(line, column, $"argument '{name}' needs a value");
				return;
			}

			if (t.Count > 4)
			{
				Report(line, t[4], $"malformed WITH PARAM argument: unexpected '{t[4].Text}'");
				return;
			}

			// The value is checked before the reserved-name check, so a line that breaks both
			// rules reports only the value.
			if (!TryValue(line, t[3], allowPlaceholders: true, out var value))
				return;

			// Unlike ParseParam, path may be passed here. Only thing and parent are refused.
			if (name is "thing" or "parent")
			{
				Report(line, t[2], $"'{name}' is reserved and cannot be passed");
				return;
			}

			if (target == null)
			{
				if (_params.Any(p => p.Name == name))
				{
					Report(line, t[2], $"argument '{name}' is passed twice");
					return;
				}

				_params.Add(new ThingParam(name, value, null, line.Number, column));
				return;
			}

			if (target.Any(a => a.Name == name))
			{
				Report(line, t[2], $"argument '{name}' is passed twice");
				return;
			}

			// The value's column is recorded so later errors about the value can point inside it.
			target.Add(new ThingArgument(name, value, line.Number, column, ValueColumn(t[3])));
		}

		private bool TryValue(SourceLine line, HeaderToken token, bool allowPlaceholders, out string value)
		{
			value = token.Text;
			if (token.Kind == HeaderTokenKind.String)
			{
				// Scan ends a string at the first unescaped quote, so a quote can only appear here
				// through an escape. For example, "a\"b" has Text a\"b and is rejected.
				if (value.Contains('"'))
				{
					Report(line, token, "a param value must not contain '\"', a line break or '{{'");
					return false;
				}
				// Only arguments (allowPlaceholders true) may contain {{. Template defaults and
				// root values must be literals.
				if (!allowPlaceholders && value.Contains("{{", StringComparison.Ordinal))
				{
					Report(line, token, "a param value must not contain '\"', a line break or '{{': defaults and root values are literals");
					return false;
				}
				return true;
			}

			if (token.IsNumber)
				return true;

			Report(line, token, $"malformed WITH PARAM: value '{token.Text}' must be a quoted string or a number");
			return false;
		}

		private void ParseInstance(SourceLine line, List<HeaderToken> t)
		{
			var column = line.IndentWidth + 1;
			// Exactly five tokens are accepted: WITH THING <name> OF <template>. Nothing may
			// follow the template name.
			if (t.Count != 5 || !t[2].IsName || !t[3].Is("OF") || !t[4].IsName)
			{
				Report(line, column, "malformed WITH THING clause: expected WITH THING <name> OF <template>");
				// Setting _skipNested ignores the rejected instance's argument lines instead of
				// reporting each one as unexpected.
				_skipNested = true;
				return;
			}

			if (!TryName(t[2], out var name))
			{
				Report(line, t[2], $"invalid instance name '{t[2].Text}': names must match [A-Za-z_][A-Za-z0-9_]*");
				_skipNested = true;
				return;
			}

			if (!TryName(t[4], out var template))
			{
				Report(line, t[4], $"invalid template name '{t[4].Text}'");
				_skipNested = true;
				return;
			}

			_instance = new InstanceBuilder(name, template, line.Number, column);
		}

		private void ParseEntity(SourceLine line, List<HeaderToken> t, string keyword)
		{
			var column = line.IndentWidth + 1;
			// PARAM and THING were handled by StartClause, so keyword is always an EntityKeywords
			// key here.
			var kind = EntityKeywords[keyword];
			if (t.Count < 3 || !t[2].IsName)
			{
				Report(line, column, $"malformed WITH {keyword} clause: expected a name");
				_skipEntityBody = true;
				return;
			}

			if (!TryName(t[2], out var name))
			{
				Report(line, t[2], $"invalid clause name '{t[2].Text}': names must match [A-Za-z_][A-Za-z0-9_]*");
				_skipEntityBody = true;
				return;
			}

			// The tail is the raw rest of the line after the name, including its leading space,
			// and is passed on unparsed.
			var tail = line.Code[t[2].End..];
			// A short route form is rewritten: "WITH ROUTE r1 OF mqtt" becomes the tail " WITH
			// TYPE mqtt". tailColumn still points just after the name.
			if (kind == ThingClauseKind.Route && t.Count == 5 && t[3].Is("OF") && t[4].Kind == HeaderTokenKind.Word)
			{
				tail = " WITH TYPE " + t[4].Text;
			}

			_entity = new EntityBuilder(kind, keyword, name, tail, t[2].End + 1, line.Number, column);
		}

		private void Flush()
		{
			if (_entity != null)
			{
				_clauses.Add(_entity.Build());
				_entity = null;
			}

			if (_instance != null)
			{
				// An instance is committed even with no arguments.
				_instances.Add(new ThingInstanceClause(_instance.Name, _instance.Template, _instance.Arguments,
					_instance.Line, _instance.Column));
				_instance = null;
			}
		}

		private void Validate(SourceLine header)
		{
			// An OF root with no arguments counts as complete, and an empty block that already has
			// an error gets no second error.
			if (!_reported && _of == null && _params.Count == 0 && _instances.Count == 0 && _clauses.Count == 0)
			{
				Report(header, 1, $"DEFINE THING {_name} has no clauses");
			}

			// Routes and agents share one namespace; everything else is per kind.
			var seen = new Dictionary<(bool RouteNamespace, ThingClauseKind Kind), HashSet<string>>();
			foreach (var clause in _clauses)
			{
				var routeNamespace = clause.Kind is ThingClauseKind.Route or ThingClauseKind.Agent;
				// Routes and agents share the key (true, Route), and so does CONNECTOR, because it
				// maps to Route. Every other kind gets a key of its own.
				var key = (routeNamespace, routeNamespace ? ThingClauseKind.Route : clause.Kind);
				if (!seen.TryGetValue(key, out var names))
					seen[key] = names = new HashSet<string>(StringComparer.Ordinal);

				if (!names.Add(clause.Name))
				{
					var shared = routeNamespace ? "routes and agents share one namespace" : $"{clause.Keyword} names are unique";
					_diagnostics.Add(Error(_name, clause.Name, clause.Line, clause.Column,
						$"duplicate clause name '{clause.Name}': {shared}"));
				}
			}

			var instanceNames = new HashSet<string>(StringComparer.Ordinal);
			foreach (var instance in _instances)
			{
				if (!instanceNames.Add(instance.Name))
				{
					_diagnostics.Add(Error(_name, null, instance.Line, instance.Column,
						$"duplicate instance name '{instance.Name}'"));
				}

				// An instance name must not match a clause name of any kind.
				if (_clauses.Any(c => c.Name == instance.Name))
				{
					_diagnostics.Add(Error(_name, null, instance.Line, instance.Column,
						$"instance '{instance.Name}' has the same name as a clause"));
				}
			}
		}

		private static bool TryName(HeaderToken token, out string name)
		{
			name = token.Text;
			return token.IsName && IsIdentifier(name);
		}

		private void Report(SourceLine line, int column, string message)
		{
			_reported = true;
			// The Thing name is null until the header's name has been read. The clause name is set
			// only while an entity clause is open.
			_diagnostics.Add(Error(_name.Length == 0 ? null : _name, _entity?.Name, line.Number, column, message));
		}

		private void Report(SourceLine line, HeaderToken token, string message)
		{
			_reported = true;
			// This overload reports the token's span. Start and End are 0-based offsets into the
			// line's code, converted to 1-based columns, with EndColumn one past the token.
			_diagnostics.Add(Error(_name.Length == 0 ? null : _name, _entity?.Name, line.Number, token.Start + 1, message) with
			{
				EndLine = line.Number,
				EndColumn = token.End + 1
			});
		}

		/// <summary>
		/// Gives the 1-based column of the value's first character, skipping the opening quote. A
		/// string token starting at offset 16 gives 18, and a word at 16 gives 17.
		/// </summary>
		private static int ValueColumn(HeaderToken token) => token.Start + (token.Kind == HeaderTokenKind.String ? 2 : 1);

		private sealed class InstanceBuilder
		{
			public InstanceBuilder(string name, string template, int line, int column)
			{
				Name = name;
				Template = template;
				Line = line;
				Column = column;
			}

			public string Name { get; }
			public string Template { get; }
			public int Line { get; }
			public int Column { get; }
			public List<ThingArgument> Arguments { get; } = new();
		}

		/// <summary>
		/// Collects one WITH entity clause as body lines. Each line stores a shift that maps an
		/// index in its text back to an index in the source line's code.
		/// </summary>
		private sealed class EntityBuilder
		{
			private readonly ThingClauseKind _kind;
			private readonly string _keyword;
			private readonly string _tail;
			private readonly int _tailColumn;
			private readonly int _line, _column;
			private readonly List<ThingBodyLine> _lines = new();

			public EntityBuilder(ThingClauseKind kind, string keyword, string name, string tail, int tailColumn, int line, int column)
			{
				_kind = kind;
				_keyword = keyword;
				Name = name;
				_tail = tail;
				_tailColumn = tailColumn;
				_line = line;
				_column = column;
				var header = $"DEFINE {keyword} {name}";
				// The first body line is synthesized as "DEFINE <keyword> <name><tail>". For "
				// WITH ROUTE r1 X", tailColumn is 18 and the header is 15 characters long, so the
				// shift is 2: index 15 in the synthesized text maps to code index 17, where " X"
				// begins.
				_lines.Add(new ThingBodyLine(header + tail, line, tailColumn - 1 - header.Length));
			}

			public string Name { get; }

			public void Add(SourceLine line)
			{
				var code = line.Code;
				var strip = 0;
				// Only one indent level is removed, either one tab or up to four spaces, so deeper
				// lines keep their extra indentation. The shift then equals the number of
				// characters stripped.
				if (code.Length > 0 && code[0] == '\t')
					strip = 1;
				else
					while (strip < SpacesPerIndentLevel && strip < code.Length && code[strip] == ' ') strip++;

				_lines.Add(new ThingBodyLine(code[strip..], line.Number, strip));
			}

			public ThingEntityClause Build() => new(_kind, _keyword, Name, _tail, _tailColumn, _lines, _line, _column);
		}
	}
}
