/*
 * Finds every {env.NAME} and {secret.NAME} placeholder in a draft's config and mapping settings,
 * yielding each distinct reference lazily, and renders a reference back into placeholder text.
 */
using System.Text.RegularExpressions;
using TalroTix.LOT;

namespace TalroTix.Routes.Discovery;

/// <summary>
/// Template placeholders (<c>{env.NAME}</c>, <c>{secret.NAME}</c>) found in a draft's settings.
/// </summary>
internal static class DiscoveryTemplates
{
    /// <summary>
    /// Spaces around the kind, dot and name are allowed, and the kind matches in any case, so "{
    /// SECRET . db }" is secret db.
    /// </summary>
    private static readonly Regex Placeholder = new(
        @"\{\s*(?<kind>env|secret)\s*\.\s*(?<name>[A-Za-z0-9_\-]+)\s*\}",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Each distinct reference, as <c>(isSecret, name)</c>.
    /// </summary>
    public static IEnumerable<(bool Secret, string Name)> References(RouteProvider draft)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var settings in SecretScrubber.AllSettings(draft))
        {
            foreach (var value in settings.Values)
            {
                if (string.IsNullOrEmpty(value) || value.IndexOf('{') < 0) continue;

                foreach (Match match in Placeholder.Matches(value))
                {
                    var secret = match.Groups["kind"].Value.Equals("secret", StringComparison.OrdinalIgnoreCase);
                    var name = match.Groups["name"].Value;
                    // The "s:"/"e:" prefix keeps an env and a secret of the same name apart; names
                    // differing only in case count once.
                    if (seen.Add((secret ? "s:" : "e:") + name))
                        yield return (secret, name);
                }
            }
        }
    }

    /// <summary>
    /// Always writes the lowercase kind, e.g. (true, "DB") gives "{secret.DB}".
    /// </summary>
    public static string Describe(bool secret, string name) => (secret ? "{secret." : "{env.") + name + "}";
}
