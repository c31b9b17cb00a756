using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.MQTT;
using TalroTix.Station;

namespace TalroTix.VoT
{
    /// <summary>
    /// Station management of A2UI themes and component variants.
    ///
    /// --- Storage layer -------------------------------------------------
    ///
    /// Definitions are kept in ONE file, `bin/Vot.Themes`, which holds `DEFINE THEME` blocks AND
    /// `DEFINE THEME_VARIANT` blocks separated by blank lines. `Initialize` parses it and registers
    /// every block; ADD/REMOVE rewrite it.
    ///
    /// --- Publishing ----------------------------------------------------
    /// Compiled definitions are published retained on:
    ///
    /// <list type="bullet">
    /// <item><description><c>$SYS/Calrorel/VoT/Themes/{Name}</c> — compiled theme</description></item>
    /// <item><description><c>$SYS/Calrorel/VoT/ThemeVariants/{Component}/{Variant}</c> — compiled variant</description></item>
    /// </list>
    ///
    /// Publishes go through a <see cref="RetainedPublishHold"/> that <see cref="ServerStarted"/> opens.
    /// </summary>
    public static class ThemeHandler
    {
        /// <summary>
        /// Theme topics end with the name as authored, so names differing only in case can still
        /// yield different topics.
        /// </summary>
        private const string TopicThemes = "$SYS/Calrorel/VoT/Themes/";
        private const string TopicVariants = "$SYS/Calrorel/VoT/ThemeVariants/";
        private const string BrokerClientId = "HelgaTorvinThemeHandler";

        /// <summary>
        /// Holds theme/variant publishes until opened, then sends them to the local subscribers as
        /// retained messages.
        /// </summary>
        private static readonly RetainedPublishHold BrokerHold = new RetainedPublishHold(
            (topic, payload) => StationRuntime.SendPublishOfTopic(topic, payload, BrokerClientId, 1, true));

        /// <summary>Raw authored theme sources (DEFINE THEME blocks).</summary>
        public static List<string> Themes { get; private set; } = new List<string>();

        /// <summary>Authored source text per theme name.</summary>
        public static ConcurrentNameMap<string> CompiledThemes { get; } = new ConcurrentNameMap<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Parsed theme definition per name.</summary>
        public static Dictionary<string, ThemeDefinition> ParsedThemes { get; private set; } = new Dictionary<string, ThemeDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Parsed component variants keyed by "Component:Variant".</summary>
        public static Dictionary<string, ThemeVariantDefinition> ParsedVariants { get; private set; } = new Dictionary<string, ThemeVariantDefinition>(StringComparer.OrdinalIgnoreCase);

        private static string _themeFilePath;

        /// <summary>Blocks of the file that failed to parse at load, kept so that rewrites of the file keep them.</summary>
        private static readonly List<string> UnparsedBlocks = new List<string>();

        /// <summary>
        /// Called once the broker server has started; opens the publish hold.
        /// </summary>
        public static void ServerStarted()
        {
            BrokerHold.Open();
        }

        /// <summary>
        /// Creates <c>bin/</c> under the station base path and loads the persisted themes and variants.
        /// </summary>
        public static void Initialize()
        {
            // Must run before ServerStarted publishes anything; loading publishes into the hold,
            // which buffers until it opens.
            Directory.CreateDirectory(Path.Combine(StationRuntime.CFBasePath, "bin"));
            _themeFilePath = Path.Combine(StationRuntime.CFBasePath, "bin", "Vot.Themes");
            LoadFromFile(_themeFilePath);
        }

        // ── File I/O ──────────────────────────────────────────────────────

        private static void LoadFromFile(string filePath)
        {
            var fileContent = File.Exists(filePath) ? File.ReadAllText(filePath) : string.Empty;
            // Creates an empty file on first start so later rewrites have a target.
            if (!File.Exists(filePath)) File.WriteAllText(filePath, string.Empty);

            ParseAndRegisterAll(fileContent, publishToMqtt: true);
        }

        private static void ParseAndRegisterAll(string text, bool publishToMqtt)
        {
            // Split BEFORE parsing — parsing one block at a time keeps a single malformed block from
            // swallowing the rest of the file
            foreach (var block in ThemeParser.SplitBlocks(text))
            {
                var parsed = ThemeParser.Parse(block);
                // A bad block in the file is logged and skipped, and kept for the file's rewrites.
                if (!parsed.Success)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "ThemeHandler",
                        "A block of the theme file did not parse and is not loaded: " + string.Join("; ", parsed.Errors),
                        "Block: {Block}", new object[] { block });
                    if (!UnparsedBlocks.Contains(block)) UnparsedBlocks.Add(block);
                    continue;
                }

                if (parsed.IsVariant)
                    StoreVariant(parsed.Variant!, publishToMqtt);
                else
                    StoreTheme(parsed.Theme!, publishToMqtt);
            }
        }

        // ── Public API ────────────────────────────────────────────────────

        /// <summary>
        /// ADD THEME / ADD THEME_VARIANT <c>"&lt;source&gt;"</c> — parse, register, publish, persist.
        /// Accepts one or more blocks in a single string.
        /// </summary>
        public static CommandResult AddTheme(string themeText)
        {
            var result = new CommandResult();
            try
            {
                // Turns literal \n into newlines before splitting, since splitting is line based.
                themeText = UnescapeText(themeText);

                var blocks = ThemeParser.SplitBlocks(themeText);
                if (blocks.Count == 0)
                {
                    result.Success = false;
                    result.Message = "No DEFINE THEME or DEFINE THEME_VARIANT blocks found.";
                    return result;
                }

                // Only the last successful name is reported; earlier names in a multi-block
                // command are not returned.
                string lastName = null;
                foreach (var block in blocks)
                {
                    var parsed = ThemeParser.Parse(block);
                    if (!parsed.Success)
                    {
                        result.Errors.AddRange(parsed.Errors);
                        continue;
                    }

                    if (parsed.IsVariant)
                    {
                        StoreVariant(parsed.Variant!, publishToMqtt: true);
                        lastName = parsed.Variant!.FullKey;
                    }
                    else
                    {
                        StoreTheme(parsed.Theme!, publishToMqtt: true);
                        lastName = parsed.Theme!.Name;
                    }
                }

                // Fails only when every block failed; with partial success errors stay in Errors
                // but Success is true.
                if (lastName == null)
                {
                    result.Success = false;
                    result.Message = "No theme was added: " + (result.Errors.Count > 0
                        ? string.Join("; ", result.Errors)
                        : "the definition did not parse.");
                    return result;
                }

                // Rewritten only after at least one block was stored, and after the new state is
                // published.
                PersistAll();
                result.Success = true;
                result.EntityName = lastName;
                result.Message = lastName;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Error adding theme: " + ex.Message;
                result.Errors.Add(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// REMOVE THEME <c>"Name"</c> — removes the definition, rewrites the file and publishes an empty
        /// retained payload on the theme's topic.
        /// </summary>
        public static CommandResult RemoveTheme(string themeName)
        {
            var result = new CommandResult();
            try
            {
                // Accepts the name with or without surrounding quotes.
                themeName = themeName.Trim().Trim('"');

                // Only themes are checked here, so a variant key is reported as not found.
                if (!CompiledThemes.ContainsKey(themeName))
                {
                    result.Success = false;
                    result.Message = $"Theme '{themeName}' not found.";
                    return result;
                }

                // The retained theme sits on the topic of the name as authored, whatever case was given.
                themeName = ParsedThemes[themeName].Name;
                CompiledThemes.Remove(themeName);
                ParsedThemes.Remove(themeName);
                Themes.RemoveAll(t => string.Equals(ThemeParser.ExtractName(t), themeName, StringComparison.OrdinalIgnoreCase));
                PersistAll();

                // An empty retained payload clears the retained message so new subscribers stop
                // receiving the theme.
                BrokerHold.Publish(TopicThemes + themeName, string.Empty);
                result.Success = true;
                result.EntityName = themeName;
                result.Message = themeName;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Error removing theme: " + ex.Message;
                result.Errors.Add(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// REMOVE THEMES — publishes empty payloads for every theme and variant, clears all
        /// collections and empties the Vot.Themes file.
        /// </summary>
        public static CommandResult RemoveAllThemes()
        {
            var result = new CommandResult();
            try
            {
                // Themes are copied before Clear so the loop never enumerates a collection being
                // emptied.
                foreach (var t in ParsedThemes.Values.ToList())
                    BrokerHold.Publish(TopicThemes + t.Name, string.Empty);

                foreach (var v in ParsedVariants.Values.ToList())
                    BrokerHold.Publish(TopicVariants + v.Component + "/" + v.Variant, string.Empty);

                CompiledThemes.Clear();
                ParsedThemes.Clear();
                ParsedVariants.Clear();
                Themes.Clear();
                UnparsedBlocks.Clear();
                // Written directly instead of via PersistAll; the file ends up empty either way.
                File.WriteAllText(_themeFilePath, string.Empty);

                result.Success = true;
                result.Message = "All themes removed successfully.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Error removing all themes: " + ex.Message;
                result.Errors.Add(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// LIST THEMES — compiles and publishes every registered theme and variant on demand.
        /// </summary>
        public static CommandResult ListThemes()
        {
            var result = new CommandResult();
            try
            {
                // Re-publishes every stored definition; nothing is returned in the result beyond
                // counts.
                foreach (var theme in ParsedThemes.Values)
                    PublishTheme(theme);
                foreach (var variant in ParsedVariants.Values)
                    PublishVariant(variant);

                result.Success = true;
                result.Message = ParsedThemes.Count + ParsedVariants.Count > 0
                    ? $"Published {ParsedThemes.Count} theme(s) and {ParsedVariants.Count} variant(s)."
                    : "No themes registered.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Error listing themes: " + ex.Message;
                result.Errors.Add(ex.Message);
            }
            return result;
        }

        // ── Registration ──────────────────────────────────────────────────

        private static void StoreTheme(ThemeDefinition theme, bool publishToMqtt)
        {
            // Same name, ignoring case, replaces the previous theme in all three collections.
            CompiledThemes[theme.Name] = theme.SourceText;
            ParsedThemes[theme.Name] = theme;
            // Last definition wins — drop any earlier block for the same name before re-appending, so
            // ADD THEME '<edited source>' supersedes in place instead of duplicating.
            Themes.RemoveAll(t => string.Equals(ThemeParser.ExtractName(t), theme.Name, StringComparison.OrdinalIgnoreCase));
            Themes.Add(theme.SourceText);
            if (publishToMqtt)
                PublishTheme(theme);
        }

        /// <summary>
        /// No Themes entry is kept for variants; their source is persisted from ParsedVariants.
        /// </summary>
        private static void StoreVariant(ThemeVariantDefinition variant, bool publishToMqtt)
        {
            ParsedVariants[variant.FullKey] = variant;
            if (publishToMqtt)
                PublishVariant(variant);
        }

        private static void PersistAll()
        {
            // One file, two kinds of block: raw source, blocks separated by a blank line.
            // Deduped by exact source text, so a variant whose source is already present
            // contributes that text once, not twice.
            var blocks = CompiledThemes.Values.Select(t => t.Trim()).ToList();
            // Themes come first, then variants, so themes precede variants in the saved file.
            foreach (var v in ParsedVariants.Values)
                if (!string.IsNullOrEmpty(v.SourceText) && !blocks.Any(p => p.Equals(v.SourceText.Trim(), StringComparison.Ordinal)))
                    blocks.Add(v.SourceText.Trim());
            blocks.AddRange(UnparsedBlocks);

            // Blank line between blocks; SplitBlocks splits on the DEFINE header lines, so the
            // separator is only for reading.
            File.WriteAllText(_themeFilePath, string.Join(Environment.NewLine + Environment.NewLine, blocks));
        }

        // ── Publishing ────────────────────────────────────────────────────

        private static void PublishTheme(ThemeDefinition theme)
        {
            string payload;
            try
            {
                // Parents are looked up among themes registered so far, so on load a child listed
                // before its parent compiles without the parent's tokens.
                payload = A2UIThemeCompiler.Compile(theme, ParsedThemes);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "ThemeHandler",
                    "Compilation failed for theme '" + theme.Name + "': " + ex.Message,
                    "Theme: {ThemeName}", new object[] { theme.Name });
                // A failed compile is logged and skipped; the retained message for that theme
                // keeps its previous payload.
                return;
            }
            BrokerHold.Publish(TopicThemes + theme.Name, payload);
        }

        private static void PublishVariant(ThemeVariantDefinition variant)
        {
            string payload;
            try
            {
                payload = A2UIThemeCompiler.CompileVariant(variant);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "ThemeHandler",
                    "Compilation failed for variant '" + variant.FullKey + "': " + ex.Message,
                    "Variant: {VariantKey}", new object[] { variant.FullKey });
                return;
            }
            BrokerHold.Publish(TopicVariants + variant.Component + "/" + variant.Variant, payload);
        }

        /// <summary>
        /// Translates the escape sequence <c>\n</c> in command text into a real newline, so
        /// multi-line definitions can be passed on one line.
        /// </summary>
        private static string UnescapeText(string text) => (text ?? string.Empty).Replace("\\n", "\n");
    }
}
