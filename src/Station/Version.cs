/*
 * Reports the running Station build's version in two forms: a plain string from
 * GetInformationalVersion, and a structured VersionInfo object built once from that string.
 * GetVersionInfo parses the cleaned string into major, minor and patch numbers and derives a
 * release label from any prerelease suffix. It also reads a build timestamp from assembly
 * metadata, and uses a fixed fallback for each piece that is absent.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace TalroTix.Station
{
    public static class Version
    {
        /// <summary>
        /// Returns the installed Station version — the build's InformationalVersion
        /// without its '+' metadata suffix, e.g. "3.0.0-rc.1" from "3.0.0-rc.1+2026.07.17".
        /// Falls back to the assembly version (or "0.0.0") when the assembly
        /// carries no InformationalVersion.
        /// </summary>
        public static string GetInformationalVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

            if (string.IsNullOrWhiteSpace(informationalVersion))
            {
                // With no informational version, the assembly version string is used instead,
                // which may have four parts such as 1.2.3.4.
                return assembly.GetName().Version?.ToString() ?? "0.0.0";
            }

            int metadataSeparatorIndex = informationalVersion.IndexOf('+');
            return metadataSeparatorIndex < 0
                ? informationalVersion
                : informationalVersion.Substring(0, metadataSeparatorIndex);
        }

        private static object GetVersionInfo()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string informationalVersion = GetInformationalVersion();
            // The anchored pattern matches only the leading numeric triple, so a four-part
            // fallback still parses and any further parts or suffixes are ignored.
            Match m = Regex.Match(informationalVersion, @"^(?<major>\d+)\.(?<minor>\d+)\.(?<patch>\d+)");

            // If the prefix does not match, the fixed values 1, 7 and 0 are used for all three
            // numbers together.
            int major = m.Success ? int.Parse(m.Groups["major"].Value) : 1;
            int minor = m.Success ? int.Parse(m.Groups["minor"].Value) : 7;
            int patch = m.Success ? int.Parse(m.Groups["patch"].Value) : 0;

            return new
            {
                Major = major,
                Minor = minor,
                Patch = patch,
                Label = GetReleaseLabel(informationalVersion),
                System = SystemDetector.GetOperatingSystemAsset(),
                Built = GetAssemblyMetadata(assembly, "BuildTimestamp") ?? "1970-01-01T00:00:00Z",
                Serial = ""
            };
        }

        private static string GetReleaseLabel(string informationVersion)
        {
            // Example: 3.0.0-RC.2 yields rc.2, while a suffix outside the listed kinds, such as
            // -preview.1, or no suffix at all gives ga.
            Match prerelease = Regex.Match(informationVersion, @"-((?:rc|alpha|beta|dev)\.\d+)", RegexOptions.IgnoreCase);
            return prerelease.Success ? prerelease.Groups[1].Value.ToLowerInvariant() : "ga";
        }

        private static string GetAssemblyMetadata(Assembly assembly, string key)
        {
            return assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == key)?.Value;
        }

        /// <summary>
        /// Built once when the class is initialized and never rebuilt afterwards.
        /// </summary>
        public static readonly object VersionInfo = new { Version = GetVersionInfo() };
    }
}
