using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace TalroTix.Routes
{
    /// <summary>
    /// Contains the default route templates for the route types.
    /// </summary>
    public static partial class RouteTemplates
    {
        private static string ResolveDocsBase() => "https://docs.calrorel.org/latest";

        /// <summary>Template-type key of a connector's embedded icon PNG (e.g. SAP_ODATA → sap-odata.png).</summary>
        internal static string IconFileName(string templateKey)
            => templateKey.ToLowerInvariant().Replace('_', '-') + ".png";

        /// <summary>
        /// Inserts each template's embedded icon PNG (if any) as a <c>WITH IMAGE "&lt;base64 png&gt;"</c>
        /// line directly after its <c>ADD METADATA</c> line.
        /// </summary>
        private static Dictionary<string, string> AttachIcons(Dictionary<string, string> templates)
        {
            var thisAssembly = typeof(RouteTemplates).Assembly;
            // The keys are copied with ToList because the loop assigns to templates[key], and that
            // assignment would invalidate a live key enumeration.
            foreach (var key in templates.Keys.ToList())
            {
                // The resource name is built from the template key through IconFileName. A key
                // whose lower-cased, dashed form does not match a resource simply gets no icon.
                using var stream = thisAssembly.GetManifestResourceStream(IconResourcePrefix + IconFileName(key));
                if (stream == null) continue; // no icon for this connector — leave its source as-is

                using var png = new MemoryStream();
                stream.CopyTo(png);
                var base64 = Convert.ToBase64String(png.ToArray());
                // The leading spaces indent the image line as a clause under ADD METADATA.
                var imageLine = "        WITH IMAGE \"" + base64 + "\"";
                // The WITH IMAGE line goes right after ADD METADATA; a template without an
                // ADD METADATA line is left untouched.
                templates[key] = Regex.Replace(
                    templates[key],
                    @"^([ \t]*ADD[ \t]+METADATA[ \t]*)(\r?\n)",
                    m => m.Groups[1].Value + m.Groups[2].Value + imageLine + m.Groups[2].Value,
                    RegexOptions.IgnoreCase | RegexOptions.Multiline);
            }
            return templates;
        }

        private static IReadOnlyDictionary<string, string> ConnectorTemplates => RestApiConnectorPackages.Templates;

        /// <summary>
        /// True if <paramref name="key"/> is a canonical <see cref="Templates"/> key or a
        /// compilation alias.
        /// </summary>
        internal static bool IsRouteTypeKey(string key) => !string.IsNullOrWhiteSpace(key) &&
            (Templates.ContainsKey(key.ToUpperInvariant()) || CompilationAliases.ContainsKey(key.ToUpperInvariant()));

        /// <summary>
        /// Maps a <c>.fx</c> file stem (e.g. <c>odata-sap</c>) to its connector template-type key
        /// (e.g. <c>ODATA_SAP</c>) by replacing each run of non-alphanumeric characters with <c>_</c>,
        /// trimming <c>_</c> and upper-casing.
        ///</summary>
        internal static string ConnectorKeyFromFileStem(string fileStem) =>
            string.IsNullOrWhiteSpace(fileStem)
            ? string.Empty
            : Regex.Replace(fileStem.Trim(), @"[^A-Za-z0-9]+", "_").Trim('_').ToUpperInvariant();

        /// <summary>
        /// The canonical route type a <c>templateType</c> resolves to — the upper-cased key itself,
        /// or the canonical type for compilation aliases. Empty input is returned unchanged.
        /// </summary>
        public static string ResolveCanonicalType(string routeType)
            => string.IsNullOrWhiteSpace(routeType)
                ? routeType
                : (CompilationAliases.TryGetValue(routeType.ToUpperInvariant(), out var canonical) ? canonical : routeType.ToUpperInvariant());

        /// <summary>True if <paramref name="routeType"/> is a pure compilation alias with no template of its own.</summary>
        public static bool IsCompilationAlias(string routeType)
            => !string.IsNullOrWhiteSpace(routeType) && CompilationAliases.ContainsKey(routeType.ToUpperInvariant());

        public static bool IsConnectorTemplate(string templateType)
            => !string.IsNullOrWhiteSpace(templateType) && ConnectorTemplates.ContainsKey(templateType.Trim());

        public static string[] GetConnectorTemplateTypes()
        {
            // Sorting is ordinal so the order does not depend on the current culture.
            var types = ConnectorTemplates.Keys.ToList();
            types.Sort(StringComparer.Ordinal);
            return types.ToArray();
        }

        /// <summary>
        /// Gets the template for a specific type.
        /// </summary>
        public static string? GetTemplate(string? routeType)
        {
            if (string.IsNullOrWhiteSpace(routeType))
                return null;

            // Aliases map to their canonical type.
            var mapped = ResolveCanonicalType(routeType);
            // Canonical templates are looked up before connector templates, so if a key exists in
            // both, the canonical template wins.
            if (!Templates.TryGetValue(mapped, out var template))
                if (!ConnectorTemplates.TryGetValue(mapped, out template))
                    return null;

            // Templates carry the unversioned docs base in their header comments; rewrite it to the
            // versioned docs base. Scoped to the docs-base prefix so any other URL in a template is
            // untouched.
            return template.Replace("https://docs.calrorel.org/", VersionedDocsBase + "/");
        }

        /// <summary>
        /// Resolves the route type a template compiles as. Canonical templates resolve to their own
        /// type; other templates resolve to the type named in their header, falling back to their
        /// canonical name. Returns null for unknown types.
        /// </summary>
        public static string? GetTemplateBaseType(string? templateType)
        {
            var template = GetTemplate(templateType);
            if (template == null)
                return null;

            // This resolves the raw templateType again instead of reusing the key GetTemplate
            // looked up, so alias handling stays the same on both paths.
            var canonical = ResolveCanonicalType(templateType);
            // A canonical DEFINE ROUTE_TYPE template's value IS its compilation type.
            if (Templates.ContainsKey(canonical))
                return canonical;

            var match = DefineTypeRegex.Match(template);
            // If the header names no type, the canonical key itself is returned, upper-cased.
            return match.Success ? match.Groups["type"].Value.ToUpperInvariant() : canonical;
        }

        /// <summary>
        /// Splits a compilation template (see <see cref="GetTemplate"/>) into its route code and
        /// its <c>ADD METADATA</c> header.
        /// </summary>
        public static (string RouteCode, string Metadata) SplitTemplate(string template)
        {
            // A null template yields an empty route code and empty metadata, never null.
            if (string.IsNullOrEmpty(template))
                return (template ?? string.Empty, string.Empty);

            // Everything before the header match is route code, and everything from the match
            // onward is metadata. With no header, the whole template counts as route code.
            var metadataMatch = MetadataHeaderRegex.Match(template);
            return metadataMatch.Success
                ? (template[..metadataMatch.Index].TrimEnd(), template[metadataMatch.Index..].Trim())
                : (template.TrimEnd(), string.Empty);
        }

        /// <summary>Gets the route code of a template — its body without the <c>ADD METADATA</c> header.</summary>
        public static string? GetRouteCode(string? routeType)
        {
            var template = GetTemplate(routeType);
            return template == null ? null : SplitTemplate(template).RouteCode;
        }

        /// <summary>
        /// Gets all supported route types, including compilation aliases.
        /// </summary>
        public static string[] GetSupportedTypes()
        {
            var types = new List<string>(Templates.Keys);
            // Compilation aliases are listed alongside the canonical keys.
            types.AddRange(CompilationAliases.Keys);
            // Aliases are sorted together with the canonical keys into a single ordinal order.
            types.Sort(StringComparer.Ordinal);
            return types.ToArray();
        }

        /// <summary>
        /// Gets the canonical template keys followed by the connector template types, without the
        /// compilation aliases that <see cref="GetSupportedTypes"/> includes.
        /// </summary>
        public static string[] GetCanonicalTemplateTypes()
        {
            // The canonical keys are sorted on their own and the connector types are appended
            // after them, so the result is two sorted runs, not one merged sort.
            var types = new List<string>(Templates.Keys);
            types.Sort(StringComparer.Ordinal);
            types.AddRange(GetConnectorTemplateTypes());
            return types.ToArray();
        }

        /// <summary>
        /// Gets a template formatted for AI agents (clean format).
        /// </summary>
        public static string GetTemplateForAgent(string? routeType)
        {
            var template = GetTemplate(routeType);
            if (template == null)
                return $"Unknown connector type or REST API app code '{routeType}'. Supported types: {string.Join(", ", GetSupportedTypes())}. " +
                       $"REST API app codes (compile as REST_API): {string.Join(", ", GetConnectorTemplateTypes())}";

            // Strip the WITH IMAGE lines — a base64 blob is dead weight in an agent prompt.
            var stripped = Regex.Replace(template, @"^\s*WITH IMAGE ""[^""]*""\s*$", "", RegexOptions.Multiline);
            return stripped.Trim();
        }

        /// <summary>
        /// Gets all available template types as a comma-separated list.
        /// </summary>
        public static string GetAvailableTemplates()
        {
            var types = new List<string>(Templates.Keys);
            types.Sort(StringComparer.Ordinal);
            return string.Join(", ", types);
        }

        public static bool IsAdvancedRouteType(string? routeType)
            => !string.IsNullOrWhiteSpace(routeType) && AdvancedRouteTypes.Contains(ResolveCanonicalType(routeType.Trim()));

        public static string[] GetAdvancedRouteTypes()
            => AdvancedRouteTypes.Order(StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Resolves a template's commercial requirements: license tier (<c>community</c> or
        /// <c>licensed</c>), required edition (Community, Growth or Enterprise), whether its base
        /// type is an advanced route type, and — for connector templates — the event count.
        ///
        /// Advanced route types need Growth; connector templates with more than 24 events need
        /// Growth and with more than 100 events Enterprise.
        /// </summary>
        public static TemplateLicensing? GetTemplateLicensing(string? templateType)
        {
            var template = GetTemplate(templateType);
            if (template == null)
                return null;

            var advancedRouteType = IsAdvancedRouteType(GetTemplateBaseType(templateType));
            var count = IsConnectorTemplate(templateType) ? CountTemplateEvents(template) : (int?)null;
            var required = advancedRouteType ? "Growth" : "Community";
            // Counts above 24 raise the edition to Growth, and counts above 100 raise it to
            // Enterprise, whatever the base type. For a template that is not a connector, count is
            // null, both comparisons are false, and the advanced flag alone decides. For example,
            // 30 events give Growth and 120 give Enterprise.
            if (count > 100)
                required = "Enterprise";
            else if (count > 24)
                required = "Growth";

            // Only the Community edition maps to the community tier; Growth and Enterprise both
            // map to the licensed tier.
            return new TemplateLicensing(
                required == "Community" ? LicenseCommunity
                    : LicenseLicensed,
                required,
                advancedRouteType,
                count);
        }

        /// <summary>
        /// Returns the distinct <c>${SECRET:NAME}</c> references in a template /
        /// route code, in order of first appearance.
        /// </summary>
        public static string[] GetRequiredSecrets(string? template)
            => string.IsNullOrEmpty(template)
                ? Array.Empty<string>()
                : SecretReferenceRegex.Matches(template)
                    .Select(m => m.Groups["name"].Value)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();

        /// <summary>
        /// Counts the <c>ADD EVENT</c> blocks in a compilation template that carry a
        /// <c>WITH SOURCE_TOPIC</c> or <c>WITH EVERY</c> clause.
        /// </summary>
        internal static int CountTemplateEvents(string template)
        {
            var routes = 0;
            var inEvent = false;
            var triggered = false;
            // Splitting on '\n' leaves a trailing '\r' on CRLF lines, and Trim removes it before
            // the prefix checks. Indented lines are matched the same way.
            foreach (var line in template.Split('\n'))
            {
                var trimmed = line.Trim();
                if (trimmed.StartsWith("ADD ", StringComparison.Ordinal))
                {
                    // A new ADD line closes the previous block, so that block is counted here if
                    // it was an event and a trigger clause was seen. Any ADD line, not only ADD
                    // EVENT, ends an event block.
                    if (inEvent && triggered)
                        routes++;
                    // The trailing space in "ADD EVENT " keeps a keyword that only starts with
                    // EVENT from opening an event block.
                    inEvent = trimmed.StartsWith("ADD EVENT ", StringComparison.Ordinal);
                    triggered = false;
                }
                else if (inEvent)
                {
                    // Several trigger clauses in one event still count once, because triggered is
                    // a flag and not a counter.
                    if (trimmed.StartsWith("WITH SOURCE_TOPIC ", StringComparison.Ordinal) ||
                        trimmed.StartsWith("WITH EVERY ", StringComparison.Ordinal))
                        triggered = true;
                }
            }
            // The last block has no following ADD line to close it, so it is checked here. Without
            // this check the final event would be missed.
            if (inEvent && triggered)
                routes++;
            return routes;
        }

        public static bool HasTemplate(string? routeType)
        {
            if (string.IsNullOrWhiteSpace(routeType))
                return false;

            var mapped = ResolveCanonicalType(routeType);
            return Templates.ContainsKey(mapped) || ConnectorTemplates.ContainsKey(mapped);
        }
    }
}
