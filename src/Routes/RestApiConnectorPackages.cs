using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Buffers.Binary;

namespace TalroTix.Routes;

/// <summary>
/// The embedded catalogue of REST API connector packages
/// (<c>Templates/RestApiConnectors/&lt;app-id&gt;/</c>). <see cref="Templates"/> maps each
/// connector code to its assembled LoT.
///
/// A package holds <c>&lt;Vendor&gt;RestApi.lot</c> (the route), <c>hub-metadata.lot</c> (Hub
/// catalogue card) and <c>icon.png</c>. A single-route package uses its folder name as the
/// connector code; a package failing validation is dropped whole and reported in
/// <see cref="Errors"/> — never a partial entry.
/// </summary>
internal static class RestApiConnectorPackages
{
    internal const string ResourcePrefix = "TalroTix.Routes.Templates.RestApiConnectors/";
    internal const string MetadataFile = "hub-metadata.lot";
    internal const string IconFile = "icon.png";
    internal const int IconSize = 200;

    // The hub-card vocabulary; a package with any other CATEGORY or a bad STATUS fails the load.
    internal static readonly IReadOnlyList<string> Categories =
    [
        "Analytics", "Cloud IoT", "Cloud storage", "CRM", "Energy", "ERP", "Field service",
        "Finance", "Fleet", "HR", "Identity", "LLMs", "Manufacturing", "Maps", "Messaging",
        "Monitoring", "Payments", "Public data", "SCADA", "Testing", "Work and DevOps"
    ];
    internal static readonly IReadOnlyList<string> Statuses = ["beta"];

    // Hub card order: fixed fields in this order.
    private static readonly string[] MetadataOrder = ["NAME", "IMAGE", "DESCRIPTION", "CATEGORY", "DOCLINK", "STATUS"];
    private static readonly string[] RequiredMetadata = ["NAME", "DESCRIPTION", "CATEGORY", "DOCLINK", "STATUS"];

    // The ADD ROUTE_CONFIG block appended to every vendor route.
    internal static readonly string[] RouteConfigBlock =
    [
        "    ADD ROUTE_CONFIG",
        "        WITH OVERLOAD_POLICY #OverloadPolicy,string,Behaviour when the route channel is full: lossless (wait indefinitely) / balanced (wait then shed newest) / realtime (shed immediately),^(lossless|balanced|realtime)$,false#",
        "        WITH OVERLOAD_TIMEOUT #OverloadTimeout,int,Wait budget in ms for the balanced policy (default: 50),^[0-9]+$,false#",
        "        WITH OVERLOAD_CAPACITY #OverloadCapacity,int,Max messages from this route in flight at once (default: unlimited),^[0-9]+$,false#"
    ];

    private static readonly Regex DefineRegex = new(
        @"^DEFINE ROUTE\s+(?<name>[A-Za-z0-9_]+)\s+WITH TYPE\s+(?<type>[A-Z_]+)\s*$",
        RegexOptions.Compiled);
    private static readonly Regex BaseAddressRegex = new(
        "^(?<indent>\\s*)WITH BASE_ADDRESS\\s+\"(?<url>[^\"]*)\"\\s*$",
        RegexOptions.Compiled);
    private static readonly Regex MetadataFieldRegex = new(
        "^\\s*WITH (?<key>[A-Z_]+)\\s+\"(?<value>.*)\"\\s*$",
        RegexOptions.Compiled);
    private static readonly Regex CommentRegex = new(@"^\s*(//|--|#)", RegexOptions.Compiled);
    private static readonly Regex PlaceholderRegex = new(
        @"#[A-Za-z0-9_]+,[a-z]+,[^#,]*,[^#,]*,(true|false)#",
        RegexOptions.Compiled);
    private static readonly Regex DocsLatestPrefix = new(
        @"^(https://docs\.calrorel\.org)/(?:latest/)+",
        RegexOptions.Compiled);

    /// <summary>One connector package as read from the embedded resources.</summary>
    internal sealed record Package(
        string AppId,
        IReadOnlyDictionary<string, string> Files,
        byte[]? Icon);

    /// <summary>Packages that loaded carry their built entries in <paramref name="Templates"/>; each invalid one adds a line to <paramref name="Errors"/>.</summary>
    internal sealed record LoadResult(IReadOnlyDictionary<string, string> Templates, IReadOnlyList<string> Errors);

    /// <summary>
    /// Build runs once, on the first read of Templates or Errors, and the result is shared
    /// afterwards.
    /// </summary>
    private static readonly Lazy<LoadResult> Loaded = new(() => Build(ReadEmbeddedPackages()));

    /// <summary>Code → assembled LoT for each route inside the packages; empty when no package loaded.</summary>
    internal static IReadOnlyDictionary<string, string> Templates => Loaded.Value.Templates;

    /// <summary>One line per invalid package: why it was dropped.</summary>
    internal static IReadOnlyList<string> Errors => Loaded.Value.Errors;

    /// <summary>Every embedded package's files and icon, grouped by folder name.</summary>
    internal static IReadOnlyList<Package> ReadEmbeddedPackages()
    {
        Assembly assembly = typeof(RestApiConnectorPackages).Assembly;
        SortedDictionary<string, (Dictionary<string, string> Files, byte[]? Icon)> grouped = new(StringComparer.Ordinal);
        foreach (string resource in assembly.GetManifestResourceNames())
        {
            if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal))
                continue;
            // Backslashes become '/' so a resource is grouped by its folder whichever separator
            // its name carries.
            string rest = resource[ResourcePrefix.Length..].Replace('\\', '/');
            int slash = rest.IndexOf('/');
            // Skips names with no folder part, or with an empty one (a leading '/').
            if (slash <= 0)
                continue;
            string appId = rest[..slash];
            string file = rest[(slash + 1)..];
            // The group is a tuple copy. Files is a shared dictionary, but Icon is a field of the
            // copy, so the group is written back below.
            if (!grouped.TryGetValue(appId, out var group))
                group = (new Dictionary<string, string>(StringComparer.Ordinal), null);
            using Stream? stream = assembly.GetManifestResourceStream(resource);
            if (stream is null)
                continue;
            if (file == IconFile)
            {
                using MemoryStream memory = new();
                stream.CopyTo(memory);
                group.Icon = memory.ToArray();
            }
            else
            {
                using StreamReader reader = new(stream, Encoding.UTF8);
                // Line endings become '\n' so later Split('\n') and TrimEnd see the same lines on
                // every platform.
                group.Files[file] = reader.ReadToEnd().Replace("\r\n", "\n");
            }
            // Writes the copy back so the Icon assignment and any new group persist.
            grouped[appId] = group;
        }
        // The SortedDictionary with ordinal keys fixes the package order, which decides who wins a
        // code collision in Build.
        return grouped.Select(kv => new Package(kv.Key, kv.Value.Files, kv.Value.Icon)).ToList();
    }

    /// <summary>Builds the assembled LoT per code (ADD METADATA with the hub card fields) and reports invalid packages individually.</summary>
    internal static LoadResult Build(IEnumerable<Package> packages)
    {
        // Case-insensitive, matching the collision check on codeOwner.
        Dictionary<string, string> templates = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> codeOwner = new(StringComparer.OrdinalIgnoreCase);
        List<string> errors = [];
        foreach (Package package in packages)
        {
            try
            {
                // Materialise every route first so all collision checks run before anything is
                // stored; a failing package then adds no entry at all.
                List<(string Code, string Lot)> built = [.. BuildPackage(package)];
                foreach ((string code, _) in built)
                {
                    // Codes compare case-insensitively, so "Acme" and "acme" from two packages
                    // collide. Packages arrive in ordinal folder order, so the earlier folder
                    // keeps the code and the later one is reported.
                    if (codeOwner.TryGetValue(code, out string? owner))
                        throw new FormatException($"connector code {code} collides with {owner}");
                    if (RouteTemplates.IsRouteTypeKey(code))
                        throw new FormatException($"connector code {code} is a route type; rename the folder or route");
                }
                // Reached only when every code in the package passed both checks.
                foreach ((string code, string lot) in built)
                {
                    codeOwner[code] = package.AppId;
                    templates[code] = lot;
                }
            }
            catch (FormatException error)
            {
                // Each error line is prefixed with the folder name; the package's routes are all
                // left out.
                errors.Add($"{package.AppId}: {error.Message}");
            }
        }
        return new LoadResult(templates, errors);
    }

    /// <summary>The connector code and LoT of each route in one package (validated: a bad package yields none).</summary>
    private static IEnumerable<(string Code, string Lot)> BuildPackage(Package package)
    {
        // For example "acme-crm" passes; "Acme_CRM", "-acme" and "acme--crm" fail.
        if (!Regex.IsMatch(package.AppId, "^[a-z0-9]+(-[a-z0-9]+)*$"))
            throw new FormatException("folder name must be kebab-case [a-z0-9-]; it becomes the connector code");
        // Any file other than the metadata and *RestApi.lot fails the package. The icon is held
        // separately in Package.Icon.
        List<string> extra = package.Files.Keys
            .Where(f => f != MetadataFile && !f.EndsWith("RestApi.lot", StringComparison.Ordinal))
            .ToList();
        if (extra.Count > 0)
            throw new FormatException($"unexpected file(s) {string.Join(", ", extra)}; a package holds *RestApi.lot, {MetadataFile} and {IconFile}");
        if (!package.Files.TryGetValue(MetadataFile, out string? metadataText))
            throw new FormatException($"missing {MetadataFile}");
        Dictionary<string, string> metadata = ParseMetadata(metadataText);
        // Set after parsing, because ParseMetadata rejects a WITH IMAGE line.
        metadata["IMAGE"] = IconBase64(package.Icon);
        // Route files are read in ordinal name order, so codes and errors come out in a stable
        // order.
        List<(string RouteName, List<string> Lines)> routes = package.Files
            .Where(f => f.Key.EndsWith("RestApi.lot", StringComparison.Ordinal))
            .OrderBy(f => f.Key, StringComparer.Ordinal)
            .SelectMany(f => SplitRoutes(f.Key, f.Value))
            .ToList();
        if (routes.Count == 0)
            throw new FormatException("no route file (expected <Vendor>RestApi.lot)");
        // With several routes, each route's own name gives its code and title; with one route, the
        // folder name and the card NAME are used.
        bool multi = routes.Count > 1;
        List<(string Code, string Lot)> built = [];
        foreach ((string routeName, List<string> lines) in routes)
        {
            // One route: the hub card keeps the published NAME and the package folder stays the code.
            string title = multi ? PrettyRoute(routeName) : metadata["NAME"];
            string code = multi ? KebabRoute(routeName) : package.AppId;
            List<string> output = RenderRoute(routeName, lines, title);
            output.Add("    ADD METADATA");
            foreach (string key in MetadataOrder)
            {
                // NAME always takes the title chosen above; the other fields come from the card in
                // MetadataOrder.
                string value = key == "NAME" ? title : metadata[key];
                output.Add($"        WITH {key} \"{value}\"");
            }
            built.Add((RouteTemplates.ConnectorKeyFromFileStem(code), string.Join("\n", output)));
        }
        return built;
    }

    /// <summary>Parses the metadata LoT, returns the required WITH fields as published (latest/ segments stripped from DOCLINK).</summary>
    private static Dictionary<string, string> ParseMetadata(string text)
    {
        Dictionary<string, string> fields = new(StringComparer.Ordinal);
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.TrimEnd();
            // Blank lines, comments and the ADD METADATA header are skipped; any other line must
            // be a WITH field.
            if (line.Trim().Length == 0 || CommentRegex.IsMatch(line) || line.Trim() == "ADD METADATA")
                continue;
            Match match = MetadataFieldRegex.Match(line);
            if (!match.Success)
                throw new FormatException($"{MetadataFile}: unexpected line '{line.Trim()}'");
            string key = match.Groups["key"].Value;
            string value = match.Groups["value"].Value;
            // The card image always comes from the icon file; see IconBase64 in BuildPackage.
            if (key == "IMAGE")
                throw new FormatException($"{MetadataFile}: remove WITH IMAGE; the card icon is {IconFile}");
            if (!RequiredMetadata.Contains(key))
                throw new FormatException($"{MetadataFile}: unknown field WITH {key} (allowed: {string.Join(", ", RequiredMetadata)})");
            // An escaped \" is allowed. Removing those first leaves only bare quotes, which would
            // end the value early.
            if (value.Replace("\\\"", "").Contains('"'))
                throw new FormatException($"{MetadataFile}: unescaped '\"' inside WITH {key}");
            if (value.Contains('#'))
                throw new FormatException($"{MetadataFile}: '#' inside WITH {key} would be read as a Hub placeholder");
            // Collapses repeated latest/ segments after the docs host, e.g.
            // "<host>/latest/latest/guide" becomes "<host>/guide". The $1/ puts back the single
            // slash.
            fields[key] = key == "DOCLINK" ? DocsLatestPrefix.Replace(value, "$1/") : value;
        }
        // Every RequiredMetadata key must appear. A repeated key keeps its last value.
        List<string> missing = RequiredMetadata.Where(key => !fields.ContainsKey(key)).ToList();
        if (missing.Count > 0)
            throw new FormatException($"{MetadataFile}: missing {string.Join(", ", missing)}");
        if (!Categories.Contains(fields["CATEGORY"]))
            throw new FormatException($"{MetadataFile}: CATEGORY '{fields["CATEGORY"]}' is not a Hub category ({string.Join(", ", Categories)})");
        if (!Statuses.Contains(fields["STATUS"]))
            throw new FormatException($"{MetadataFile}: STATUS '{fields["STATUS"]}' must be one of {string.Join(", ", Statuses)}");
        return fields;
    }

    /// <summary>The icon bytes as the plain base64 the hub receives — exactly 200×200 PNG.</summary>
    internal static string IconBase64(byte[]? png)
    {
        if (png is null)
            throw new FormatException($"missing {IconFile}");
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        // 24 bytes cover the 8-byte PNG signature, the 4-byte chunk length, the "IHDR" type at
        // offset 12, and width and height at offsets 16 and 20.
        if (png.Length < 24 || !png.AsSpan(0, 8).SequenceEqual(signature) || Encoding.ASCII.GetString(png, 12, 4) != "IHDR")
            throw new FormatException($"{IconFile} is not a PNG");
        // PNG stores IHDR dimensions big-endian.
        int width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4));
        int height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4));
        if (width != IconSize || height != IconSize)
            throw new FormatException($"{IconFile} must be {IconSize}x{IconSize}, got {width}x{height}");
        return Convert.ToBase64String(png);
    }

    /// <summary>Splits a package file into its route blocks; every block must be a REST_API route.</summary>
    private static IEnumerable<(string RouteName, List<string> Lines)> SplitRoutes(string file, string text)
    {
        List<string> lines = text.Split('\n').Select(l => l.TrimEnd()).ToList();
        int defineAt = lines.FindIndex(l => DefineRegex.IsMatch(l));
        // A comment after DEFINE ROUTE fails at LoT parse time, so reject it here instead.
        string? stray = defineAt < 0 ? null : lines.Skip(defineAt).FirstOrDefault(l => CommentRegex.IsMatch(l));
        if (stray is not null)
            throw new FormatException($"{file}: comment inside a route body ('{stray.Trim()}'); the LoT parser rejects it, so -addRoute of the file would fail. Move it above DEFINE ROUTE");
        List<string> statements = lines.Where(l => l.Trim().Length > 0 && !CommentRegex.IsMatch(l)).ToList();
        if (statements.Count == 0)
            throw new FormatException($"{file}: no LoT statements");
        List<List<string>> blocks = [];
        foreach (string line in statements)
        {
            // Any statement before the first DEFINE opens a block of its own, whose first line
            // then fails the DEFINE check below.
            if (DefineRegex.IsMatch(line) || blocks.Count == 0)
                blocks.Add([]);
            blocks[^1].Add(line);
        }
        foreach (List<string> block in blocks)
        {
            Match define = DefineRegex.Match(block[0]);
            if (!define.Success)
                throw new FormatException($"{file}: first statement must be 'DEFINE ROUTE <Name> WITH TYPE REST_API', got '{block[0]}'");
            if (define.Groups["type"].Value != "REST_API")
                throw new FormatException($"{file}: connector routes must be TYPE REST_API, got {define.Groups["type"].Value}");
            yield return (define.Groups["name"].Value, block);
        }
    }

    /// <summary>Renders one route: the route name and BASE_ADDRESS become overridable
    /// placeholders and the shared ADD ROUTE_CONFIG block is appended. Anything off-shape
    /// fails the package.</summary>
    private static List<string> RenderRoute(string routeName, List<string> lines, string title)
    {
        string name = HubSafe(ShortName(title), $"{routeName}: title");
        // The copy keeps the caller's lines unchanged. The first line, already checked as DEFINE
        // ROUTE ... REST_API, becomes the RouteName placeholder.
        List<string> output = new(lines)
        {
            [0] = $"DEFINE ROUTE #RouteName,string,Name of the {name} route,^[A-Za-z0-9_]+$,false# WITH TYPE REST_API"
        };
        int baseAddresses = 0;
        for (int i = 0; i < output.Count; i++)
        {
            Match mBase = BaseAddressRegex.Match(output[i]);
            if (mBase.Success)
            {
                baseAddresses++;
                string url = HubSafe(mBase.Groups["url"].Value, $"{routeName}: BASE_ADDRESS");
                // The published URL only appears as the example inside the description. HubSafe
                // has already rejected ',' and '#', which would break the five comma-separated
                // placeholder fields.
                output[i] = $"{mBase.Groups["indent"].Value}WITH BASE_ADDRESS #BaseUrl,string,{name} base URL without trailing slash (e.g. {url}),,true#";
            }
        }
        // Zero or several BASE_ADDRESS lines both fail, because the BaseUrl placeholder must
        // appear exactly once.
        if (baseAddresses != 1)
            throw new FormatException($"route {routeName}: expected exactly one WITH BASE_ADDRESS, found {baseAddresses}");
        if (output.Any(l => l.Trim() == "ADD ROUTE_CONFIG"))
            throw new FormatException($"route {routeName}: remove ADD ROUTE_CONFIG; the shared block is appended");
        foreach (string line in output)
        {
            // Removes every well-formed name,type,description,regex,true|false placeholder,
            // including the ones generated above. Any '#' left over is stray.
            if (PlaceholderRegex.Replace(line, "").Contains('#'))
                throw new FormatException($"route {routeName}: '#' outside a Hub placeholder: '{line.Trim()}'");
        }
        // Appended after the '#' check; its lines are fixed placeholders.
        output.AddRange(RouteConfigBlock);
        return output;
    }

    /// <summary>Characters that would break a Hub placeholder fail the package.</summary>
    private static string HubSafe(string text, string what)
    {
        // Commas separate placeholder fields and '#' delimits a placeholder, so either character
        // inside a value would break the Hub placeholder.
        if (text.Contains(',') || text.Contains('#'))
            throw new FormatException($"{what} must not contain ',' or '#': '{text}'");
        return text;
    }

    /// <summary>"ERPNext (v15+)" → "ERPNext": parenthetical asides are dropped and commas become " / ".</summary>
    private static string ShortName(string name)
    {
        // Drops parenthetical asides, then turns commas into " / ", e.g. "Acme (v2), Beta" becomes
        // "Acme / Beta".
        string short_ = Regex.Replace(name, @"\s*\([^)]*\)", "").Trim();
        short_ = Regex.Replace(short_, @"\s*,\s*", " / ");
        // Collapses whitespace runs left behind by the removals.
        return Regex.Replace(short_, @"\s+", " ");
    }

    /// <summary>ERPNextRestApi → "ERPNext": the card title of a multi-route package's route.</summary>
    private static string PrettyRoute(string routeName)
    {
        // A break is inserted only where a lowercase letter or digit is followed by a capital,
        // e.g. "AcmeCrmRestApi" becomes "Acme Crm". A run of capitals stays together: "ERPNext"
        // becomes "ERPNext".
        return Regex.Replace(Regex.Replace(routeName, "RestApi$", ""), "(?<=[a-z0-9])(?=[A-Z])", " ").Trim();
    }

    /// <summary>ERPNextRestApi → "erpnext": the code of a multi-route package's route.</summary>
    private static string KebabRoute(string routeName)
    {
        // Uses the same split as PrettyRoute, joined with '-' and lowercased, e.g.
        // "AcmeCrmRestApi" becomes "acme-crm".
        return Regex.Replace(Regex.Replace(routeName, "RestApi$", ""), "(?<=[a-z0-9])(?=[A-Z])", "-").ToLowerInvariant();
    }
}
