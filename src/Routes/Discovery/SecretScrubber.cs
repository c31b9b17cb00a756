using System.Text.RegularExpressions;
using TalroTix.LOT;
using TalroTix.Routes.Auth;

namespace TalroTix.Routes.Discovery;

/// <summary>
/// Removes every secret a discovery draft is allowed to carry before anything is
/// returned to the client, echoed into a prompt, or accepted into an editor field.
/// </summary>
/// <remarks>
/// The scrubber starts from what the route actually resolves and from what an outbound
/// call puts on the wire, not only from what the client typed back.
/// </remarks>
internal sealed class SecretScrubber
{
    /// <summary>
    /// Replaces secrets outright, and AddEntry and the sort both let it win over an environment
    /// reference for the same text.
    /// </summary>
    private const string Mask = "***";

    /// <summary>URL credentials are caught by shape, not by their value: they can appear nowhere else in a route.</summary>
    private static readonly Regex UrlUserInfo = new(
        @"(?<scheme>[a-zA-Z][a-zA-Z0-9+.\-]*://)[^/\s@]+@", RegexOptions.Compiled);

    /// <summary>
    /// The settings whose value is a credential, recognised by name rather than by a
    /// fixed list. A setting that names a credential, a token, or a key is a secret
    /// regardless of which driver named it; <see cref="NonSecretKeys"/> lists the exceptions.
    /// </summary>
    private static readonly string[] CredentialKeyParts =
    {
        "PASSWORD", "SECRET", "TOKEN", "API_KEY", "PRIVATE_KEY", "CLIENT_ASSERTION",
        "CONNECTION_STRING", "ACCESS_KEY", "SERVICE_ACCOUNT", "CREDENTIAL"
    };

    /// <summary>Settings named like a credential that never hold one.</summary>
    private static readonly HashSet<string> NonSecretKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "TOKEN_METHOD", "TOKEN_URL", "TOKEN_PATH", "TOKEN_TTL", "TOKEN_AUTH", "TOKEN_HEADERS",
        "MAX_TOKENS"
    };

    /// <summary>
    /// Header-style values are credentials when the <b>name</b> they are set under says so
    /// rather than by a literal <c>"Authorization"</c> prefix.
    /// </summary>
    private static readonly string[] CredentialHeaderParts =
    {
        "AUTH", "KEY", "TOKEN", "SECRET", "COOKIE", "SESSION"
    };

    /// <summary>
    /// Kept sorted longest first, with the mask first at equal length, because AddEntry re-sorts
    /// after every insert and Scrub depends on that order.
    /// </summary>
    private readonly List<Entry> _entries = new();

    /// <summary>
    /// Short credentials matched as whole words, each with the text that replaces it.
    /// <see cref="Values"/> does not include these.
    /// </summary>
    private readonly List<(Regex Token, string Replacement)> _tokens = new();

    /// <summary>
    /// Settings that name a connection rather than hold one. A credentialled endpoint
    /// still gets <c>user:pass@</c> removed by the URL pass.
    /// </summary>
    private static readonly HashSet<string> ConnectionKeys =
        new(DiscoveryEndpoint.HostKeys.Concat(DiscoveryEndpoint.UrlKeys)
            .Concat(new[] { "PORT", "COM_PORT", "SERVER_PORT", "SMTP_PORT", "SERVER_URL", "TOKEN_URL", "SPEC_URL" }),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a new list on every read, so callers cannot change the entries. Short tokens are not
    /// included.
    /// </summary>
    public IReadOnlyCollection<string> Values => _entries.Select(e => e.Value).ToList();

    /// <summary>
    /// Builds a scrubber from the settings alone. AddDerived and AddTemplateValues add what the
    /// route resolves or sends beyond them.
    /// </summary>
    public static SecretScrubber From(RouteProvider draft)
    {
        var scrubber = new SecretScrubber();

        foreach (var settings in AllSettings(draft))
        {
            foreach (var (key, raw) in settings)
            {
                // An empty setting has nothing to mask, and even its short-token check is skipped.
                if (string.IsNullOrEmpty(raw)) continue;

                // The SECRET: prefix is tested before the key name, so a secret held under a
                // connection key still gets its host and URL forms masked by AddSecretValue. An
                // ENV: value under a credential-named key is masked rather than shown as its
                // reference.
                if (raw.StartsWith("SECRET:", StringComparison.OrdinalIgnoreCase))
                    scrubber.AddSecretValue(key, RouteHandler.ResolveConfigValue(raw));
                else if (IsCredentialKey(key))
                    scrubber.Add(RouteHandler.ResolveConfigValue(raw));
                else if (raw.StartsWith("ENV:", StringComparison.OrdinalIgnoreCase))
                    // A connection typed as an ENV reference resolves to its value, while only
                    // the reference is ever displayed.
                    scrubber.AddEnvironmentValue(raw[4..], RouteHandler.ResolveConfigValue(raw));

                // A short credential behind a connection reference is removed as a whole word.
                if (ConnectionKeys.Contains(key) && RouteHandler.IsCredentialReference(raw.Trim()))
                    scrubber.AddShortToken(RouteHandler.ResolveConfigValue(raw),
                        RouteHandler.DescribeReference(raw.Trim()),
                        raw.Trim().StartsWith("SECRET:", StringComparison.OrdinalIgnoreCase));
            }
        }

        return scrubber;
    }

    /// <summary>
    /// Secrets a connection driver resolves for this route and then puts on the wire
    /// without ever writing them into a setting.
    /// </summary>
    public void AddDerived(RouteProvider draft)
    {
        // Works across every config of the draft. Mapping settings are not read here.
        foreach (var config in draft.Configs)
        {
            var settings = config.Settings;
            if (settings == null) continue;

            // A definition that does not resolve simply derives no secrets.
            try
            {
                // Any exception from resolving the outbound options is swallowed, and that config
                // then contributes no option-derived secrets.
                foreach (var secret in OutboundAuthOptions.FromSettings(settings).SecretValues())
                    Add(secret);
            }
            catch (Exception)
            {
            }

            // The derived basic credential is a secret the same way an Authorization header is.
            if (settings.TryGetValue("USERNAME", out var username) &&
                settings.TryGetValue("PASSWORD", out var password) &&
                !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                Add(OutboundAuthOptions.BasicCredential(RouteHandler.ResolveConfigValue(username), RouteHandler.ResolveConfigValue(password)));

            // A header set by value carries its credential inline. Only credential-shaped
            // names qualify; an unreadable list is skipped.
            if (settings.TryGetValue("DEFAULT_HEADERS", out var headersJson) &&
                !string.IsNullOrWhiteSpace(headersJson))
            {
                try
                {
                    // A JSON null deserialises to null and is treated as an empty list.
                    var headers = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(headersJson)
                                  ?? new List<string>();
                    // The list is read as name/value pairs. For example,
                    // ["X-Api-Key","abc123","Accept","json"] masks abc123 only. A trailing name
                    // without a value is ignored.
                    for (var i = 0; i + 1 < headers.Count; i += 2)
                        if (CredentialHeaderParts.Any(part => headers[i].Contains(part, StringComparison.OrdinalIgnoreCase)))
                            Add(headers[i + 1]);
                }
                catch (Newtonsoft.Json.JsonException)
                {
                }
            }
        }
    }

    public void Add(string? value)
    {
        // The resolved value and its URL-escaped and JSON-escaped shapes.
        foreach (var form in EscapedForms(value))
            AddEntry(form, Mask, StringComparison.Ordinal);
    }

    /// <summary>
    /// Each shape a secret takes when it is written back into a route as a URL, or
    /// embedded in a JSON string in a log or an error message.
    /// </summary>
    internal static IEnumerable<string> EscapedForms(string? value)
    {
        // Null or empty yields no forms, so Add does nothing for it.
        if (string.IsNullOrEmpty(value)) yield break;

        yield return value;
        yield return Uri.EscapeDataString(value);

        // JsonConvert.ToString returns a quoted literal, so the quotes are sliced off. For
        // example, a"b becomes "a\"b" and yields a\"b.
        var json = Newtonsoft.Json.JsonConvert.ToString(value);
        yield return json[1..^1];
    }

    /// <summary>
    /// Masks every secret and environment value a template placeholder in the draft resolves.
    /// </summary>
    public void AddTemplateValues(RouteProvider draft)
    {
        foreach (var (secret, name) in DiscoveryTemplates.References(draft))
        {
            if (secret)
            {
                // A secret reference is masked outright. Only environment references get a
                // readable replacement.
                Add(Station.EnvManager.GetSecret(name));
            }
            else
            {
                var value = Station.EnvManager.GetEnv(name);
                AddEnvironmentValue(name, value);
                // Adds the escaped forms again with case-insensitive matching. For forms that
                // AddEnvironmentValue already added, the first comparison is kept, because
                // AddEntry deduplicates by value alone.
                foreach (var form in EscapedForms(value))
                    AddEntry(form, "GET ENV \"" + name + "\"", StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Masks a secret a request resolved even when nothing in the request repeats it.
    /// </summary>
    /// <remarks>
    /// For a connection-shaped key or a URL-shaped value, every connection form of the
    /// value is masked as well.
    /// </remarks>
    public void AddSecretValue(string key, string? value)
    {
        // The value itself is always masked, whether or not it looks like a connection.
        Add(value);

        if (string.IsNullOrWhiteSpace(value)) return;

        // && binds tighter than ||, so a value qualifies by its key alone or by parsing as an
        // absolute URI with a host.
        bool connectionShaped = ConnectionKeys.Contains(key) ||
                                Uri.TryCreate(value.Trim(), UriKind.Absolute, out var parsed) && !string.IsNullOrEmpty(parsed.Host);
        if (!connectionShaped) return;

        // Connection pieces such as host, host:port and authority are masked and never replaced
        // with a reference, unlike in AddEnvironmentValue.
        foreach (var form in EnvironmentForms(value))
            AddEntry(form, Mask, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A credential shorter than four characters, masked as a whole word.
    /// </summary>
    /// <remarks>
    /// Whole-word matching keeps the mask off substrings, so config keys and env names
    /// are untouched.
    /// </remarks>
    private void AddShortToken(string value, string reference, bool secret)
    {
        var trimmed = value?.Trim();
        // Only values of one to three characters are kept here. Four characters or more go through
        // AddEntry, so the two thresholds never overlap.
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length >= 4) return;
        // The value is regex-escaped, so characters such as '.' or '+' match literally. The
        // lookarounds require a non-alphanumeric neighbour or the text edge on each side.
        var pattern = new Regex(@"(?<![A-Za-z0-9])" + Regex.Escape(trimmed) + @"(?![A-Za-z0-9])",
            RegexOptions.IgnoreCase);
        _tokens.Add((pattern, secret ? Mask : reference));
    }

    /// <summary>
    /// An environment variable's resolved value, and every shape a connection setting takes
    /// when a prompt echoes it back: host, host:port, the endpoint URL, each token of a
    /// remote list.
    /// </summary>
    /// <remarks>
    /// Unlike a secret, this value is substituted with its reference.
    /// </remarks>
    public void AddEnvironmentValue(string name, string? value)
    {
        if (string.IsNullOrEmpty(value)) return;

        // The same reference text is used for every form, so a prompt shows which variable a host
        // came from without showing the host.
        var replacement = "GET ENV \"" + name + "\"";
        foreach (var form in EnvironmentForms(value).Concat(EscapedForms(value)))
            AddEntry(form, replacement, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every recognisable piece of a connection environment value. Pieces shorter than four
    /// characters are declined by <see cref="AddEntry"/>.
    /// </summary>
    internal static IEnumerable<string> EnvironmentForms(string value)
    {
        // The untrimmed value is yielded first, so surrounding whitespace in a stored value is
        // still matched exactly.
        yield return value;

        var trimmed = value.Trim();
        yield return trimmed;

        // A URL with a host yields only its URL-derived forms. The list splitting below is never
        // applied to it.
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
        {
            var described = DiscoveryEndpoint.DescribeUrl(trimmed);
            if (described != null) yield return described;
            yield return uri.GetLeftPart(UriPartial.Authority);
            yield return uri.Authority;
            yield return uri.Host;
            yield break;
        }

        // Handles comma, semicolon and whitespace-separated lists, such as bootstrap servers or
        // remote endpoints.
        foreach (var piece in trimmed.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' },
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            yield return piece;
            // Keeps the text after the last '@'. When there is no '@', LastIndexOf returns -1 and
            // the whole piece is kept. For example, user@db1:5432 gives db1:5432.
            var host = piece[(piece.LastIndexOf('@') + 1)..];
            yield return host;
            var colon = host.LastIndexOf(':');
            // A colon at index 0, or a trailing ']' as in [::1], means there is no port to strip.
            // Otherwise db1:5432 also yields db1.
            if (colon > 0 && !host.EndsWith(']')) yield return host[..colon];
        }
    }

    private void AddEntry(string value, string replacement, StringComparison comparison)
    {
        // A value too short to mask without collateral damage is skipped.
        if (string.IsNullOrEmpty(value) || value.Length < 4) return;

        // Duplicates are matched by ordinal value only. The first entry's comparison is kept, and
        // only its replacement can change, and only to the mask.
        var existing = _entries.FindIndex(e => string.Equals(e.Value, value, StringComparison.Ordinal));
        if (existing >= 0)
        {
            // The same value can be derived twice; the mask wins over a reference.
            if (replacement == Mask) _entries[existing] = _entries[existing] with { Replacement = Mask };
            return;
        }

        _entries.Add(new Entry(value, replacement, comparison));

        // Longest first, and at equal length the mask wins.
        _entries.Sort((a, b) => a.Value.Length == b.Value.Length
            ? (b.Replacement == Mask ? 1 : 0).CompareTo(a.Replacement == Mask ? 1 : 0)
            : b.Value.Length.CompareTo(a.Value.Length));
    }

    public string Scrub(string? text)
    {
        // Null comes back as an empty string. Empty text is returned unchanged.
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;

        // Longest first: a short entry must not consume a substring of a longer secret.
        foreach (var (value, replacement, comparison) in _entries)
            text = text.Replace(value, replacement, comparison);

        // Whole-word tokens run after the substring entries, so they only see text the entries
        // left in place.
        foreach (var (token, replacement) in _tokens)
            text = token.Replace(text, replacement);

        return UrlUserInfo.Replace(text, m => m.Groups["scheme"].Value);
    }

    /// <summary>
    /// Whether the value a setting holds is a credential, by name: any key ending in
    /// <c>_PASS</c> or containing a credential fragment, unless it is a known exception.
    /// </summary>
    internal static bool IsCredentialKey(string key) =>
        !NonSecretKeys.Contains(key)
        && (key.EndsWith("_PASS", StringComparison.OrdinalIgnoreCase)
            || CredentialKeyParts.Any(part => key.Contains(part, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Every settings map the draft contains, configs and mappings alike.
    /// </summary>
    internal static IEnumerable<Dictionary<string, string>> AllSettings(RouteProvider draft) =>
        draft.Configs.Select(c => c.Settings)
            .Concat(draft.Mappings.Select(m => m.Settings))
            .Where(s => s != null)!;

    /// <summary>
    /// A record struct, so a with-expression produces the updated copy that AddEntry writes back
    /// into the list.
    /// </summary>
    private readonly record struct Entry(string Value, string Replacement, StringComparison Comparison);
}
