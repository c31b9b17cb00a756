using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace TalroTix.VoT
{
    /// <summary>
    /// Compiles <see cref="ThemeDefinition"/> and <see cref="ThemeVariantDefinition"/> into the JSON
    /// payloads the A2UI renderer consumes.
    ///
    /// Token identifiers are snake-case internally (a theme defines tokens as
    /// <c>PRIMARY_COLOR</c>, <c>FONT_SIZE_MD</c>, <c>UI_FONT</c>); every token is published under two keys:
    ///
    /// <list type="bullet">
    /// <item><description><see cref="TokenToJsonKey"/> — the camelCase JSON key:
    /// <c>PRIMARY_COLOR</c>→<c>primaryColor</c>, <c>FONT_SIZE_MD</c>→<c>fontSizeMd</c>,
    /// <c>UI_FONT</c>→<c>uiFont</c>.</description></item>
    /// <item><description><see cref="TokenToCssVar"/> — the CSS custom property:
    /// <c>PRIMARY_COLOR</c>→<c>--primary-color</c>.</description></item>
    /// </list>
    ///
    /// Two payload shapes:
    /// <list type="bullet">
    /// <item><description>theme: <c>{ theme: { name, extends?, tokens, tokensCSS, allModeTokens?, modeConfig? } }</c></description></item>
    /// <item><description>component variant: <c>{ component: { component, variant, style, styleCSS } }</c></description></item>
    /// </list>
    /// </summary>
    public static class A2UIThemeCompiler
    {
        /// <summary>
        /// Omits null members, so absent extends, allModeTokens and modeConfig never appear in the
        /// payload; camelCase applies only to property names, not to token dictionary keys.
        /// </summary>
        private static readonly JsonSerializerOptions _json = new JsonSerializerOptions
        {
            WriteIndented = false,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>Compiles a theme to its theme payload.</summary>
        public static string Compile(ThemeDefinition theme, IReadOnlyDictionary<string, ThemeDefinition> allThemes = null)
        {
            // A missing map means no parent can resolve, so the theme's own tokens are used alone.
            allThemes = allThemes ?? new Dictionary<string, ThemeDefinition>();

            // Resolve inheritance — walk the EXTENDS chain, earlier token sets act as defaults
            var merged = ResolveInheritance(theme, allThemes, new HashSet<string>(StringComparer.OrdinalIgnoreCase));

            // Base tokens only; mode tokens below are not inherited from parents, only this
            // theme's WHEN MODE blocks are emitted.
            var (flatTokens, cssVars) = BuildMaps(merged);

            // allModeTokens: { [mode]: { tokens, tokensCSS } }
            Dictionary<string, object> allModeTokens = null;
            // With no mode blocks allModeTokens stays null and is left out of the JSON.
            if (theme.ModeTokens.Count > 0)
            {
                allModeTokens = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var (modeName, mtokens) in theme.ModeTokens)
                {
                    var (jsonMt, cssMt) = BuildMaps(mtokens);
                    // Mode names are already lower-cased by the parser, so "Dark" and "dark" land
                    // in one entry.
                    allModeTokens[modeName] = new { tokens = jsonMt, tokensCSS = cssMt };
                }
            }

            // Null when no mode meta is set, which drops modeConfig from the payload.
            var modeConfig = BuildModeConfig(theme);

            var payload = new
            {
                theme = new
                {
                    name = theme.Name,
                    extends = theme.Extends,
                    tokens = flatTokens,
                    tokensCSS = cssVars,
                    allModeTokens,
                    modeConfig
                }
            };

            return JsonSerializer.Serialize(payload, _json);
        }

        /// <summary>Compiles a component variant to its component payload.</summary>
        public static string CompileVariant(ThemeVariantDefinition variant)
        {
            // A variant has no inheritance; only its own SET lines are emitted.
            var (style, styleCss) = BuildMaps(variant.Tokens);

            var payload = new
            {
                component = new
                {
                    component = variant.Component,
                    variant = variant.Variant,
                    style,
                    styleCSS = styleCss
                }
            };

            return JsonSerializer.Serialize(payload, _json);
        }

        // ── Internals ─────────────────────────────────────────────────────────

        private static Dictionary<string, string> ResolveInheritance(
            ThemeDefinition theme,
            IReadOnlyDictionary<string, ThemeDefinition> allThemes,
            HashSet<string> visited)
        {
            // The visited set stops EXTENDS cycles: on a repeat name or an unknown parent the walk
            // stops and that theme's own tokens become the base.
            if (!string.IsNullOrEmpty(theme.Extends) && !visited.Contains(theme.Name) && allThemes.TryGetValue(theme.Extends!, out var parent))
            {
                visited.Add(theme.Name);
                var merged = ResolveInheritance(parent, allThemes, visited);
                // Child tokens are applied after the parent's, so a child overrides any token it
                // redefines; lookups ignore case.
                foreach (var kvp in theme.Tokens) merged[kvp.Key] = kvp.Value;
                return merged;
            }
            // Copied with a case-insensitive comparer so later child writes replace keys that
            // differ only in case.
            return new Dictionary<string, string>(theme.Tokens, StringComparer.OrdinalIgnoreCase);
        }

        private static (Dictionary<string, object> json, Dictionary<string, object> css) BuildMaps(
            IEnumerable<KeyValuePair<string, string>> source)
        {
            // Plain ordinal dictionaries: two tokens mapping to one key, such as "A_B" and "A__B",
            // collapse and the later one wins.
            var json = new Dictionary<string, object>();
            var css = new Dictionary<string, object>();
            foreach (var kvp in source)
            {
                json[TokenToJsonKey(kvp.Key)] = kvp.Value;
                css[TokenToCssVar(kvp.Key)] = kvp.Value;
            }
            return (json, css);
        }

        /// <summary>"PRIMARY_COLOR" → "primaryColor"; "UI_FONT" → "uiFont"; "OS_AQUARIUM" → "osAquarium"; "FONT_SIZE_MD" → "fontSizeMd"</summary>
        internal static string TokenToJsonKey(string token)
        {
            if (string.IsNullOrEmpty(token)) return token ?? string.Empty;
            // Lower-casing first means only the first letter of each later part is capitalised:
            // "FONT_SIZE_MD" gives fontSizeMd.
            var parts = token.ToLowerInvariant().Split('_');
            // A token without underscores comes back just lower-cased: "BG" gives "bg".
            if (parts.Length == 1) return parts[0];
            var sb = new StringBuilder(parts[0]);
            for (int i = 1; i < parts.Length; i++)
            {
                // Empty parts from doubled, leading or trailing underscores are dropped: "A__B"
                // gives "aB".
                if (parts[i].Length == 0) continue;
                sb.Append(char.ToUpperInvariant(parts[i][0]));
                if (parts[i].Length > 1) sb.Append(parts[i], 1, parts[i].Length - 1);
            }
            return sb.ToString();
        }

        /// <summary>"PRIMARY_COLOR" → "--primary-color"; prepends "--" prefix with hyphens instead of underscores.</summary>
        internal static string TokenToCssVar(string token)
        {
            // No other characters are changed, so "FONT_SIZE_MD" gives "--font-size-md".
            return "--" + (token ?? string.Empty).ToLowerInvariant().Replace('_', '-');
        }

        private static object? BuildModeConfig(ThemeDefinition theme)
        {
            // Only the three switches decide; DarkStart, DarkEnd or Timezone alone do not produce
            // a modeConfig.
            if (theme.Mode == null && !theme.SystemPreference && !theme.TimeBased)
                return null;

            return new
            {
                mode = theme.Mode,
                systemPreference = theme.SystemPreference ? (bool?)true : null,
                timeBased = theme.TimeBased ? (bool?)true : null,
                darkStart = theme.DarkStart,
                darkEnd = theme.DarkEnd,
                timezone = theme.Timezone
            };
        }
    }
}
