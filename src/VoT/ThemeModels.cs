/*
 * Plain data holders for the parser's output. ThemeParser fills a ThemeDefinition or a
 * ThemeVariantDefinition from one source block and wraps it in a ThemeParseResult, whose IsVariant
 * flag tells the caller which of the two is set. Token and mode dictionaries compare keys
 * case-insensitively, so keys that differ only in case overwrite each other.
 */
using System;
using System.Collections.Generic;

namespace TalroTix.VoT
{
    /// <summary>A parsed DEFINE THEME block.</summary>
    public class ThemeDefinition
    {
        public string Name { get; set; }

        public string Extends { get; set; }

        public string Mode { get; set; }

        /// <summary>
        /// Becomes true only when the source value equals "true", ignoring case; any other value,
        /// or none, leaves it false.
        /// </summary>
        public bool SystemPreference { get; set; }

        public bool TimeBased { get; set; }

        public string DarkStart { get; set; }

        public string DarkEnd { get; set; }

        public string Timezone { get; set; }

        /// <summary>
        /// Raw block text as handed to the parser, kept so the block can be written back to the
        /// theme file.
        /// </summary>
        public string SourceText { get; set; }

        /// <summary>Base tokens, keyed by their snake-case identifier.</summary>
        public Dictionary<string, string> Tokens { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Tokens per mode (WHEN MODE "x" blocks).</summary>
        public Dictionary<string, Dictionary<string, string>> ModeTokens { get; set; } = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A parsed DEFINE THEME_VARIANT block.</summary>
    public class ThemeVariantDefinition
    {
        public string Component { get; set; }

        public string Variant { get; set; }

        /// <summary>"Component:Variant".</summary>
        public string FullKey => Component + ":" + Variant;

        public string SourceText { get; set; }

        public Dictionary<string, string> Tokens { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Outcome of parsing one theme or variant block.</summary>
    public class ThemeParseResult
    {
        public bool Success { get; set; }

        public bool IsVariant { get; set; }

        public ThemeDefinition Theme { get; set; }

        public ThemeVariantDefinition Variant { get; set; }

        public List<string> Errors { get; set; } = new List<string>();
    }
}
