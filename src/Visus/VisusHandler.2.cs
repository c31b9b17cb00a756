/*
 * Turns LoTV panel source text into compiled panels, keeps them in an in-memory registry, writes
 * their sources to one config file and announces them on broker topics. Every deploy path
 * (Initialize, AddVisu, AddVisuFile) splits text into DEFINE PANEL/VISU chunks with SplitVisusText
 * and compiles each through ParseAndCompile. Initialize, AddVisu and AddVisuFile then call
 * StorePanelInMemory and PublishPanelToMqtt; AddVisu and AddVisuFile also call PersistToFile
 * first. Removal and state changes retract a published panel's topics and rules before the
 * registry or file changes. CompiledPanels is the shared state, reached through small accessors
 * that take PanelsSync, while Visus mirrors each panel's raw source. Initialize must run first,
 * because it sets the file path that every persistence step writes to.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Station;
using TalroTix.Users;

namespace TalroTix.Visus
{
    /// <summary>
    /// CompiledPanels uses a case-insensitive comparer, so "Main" and "main" name the same panel;
    /// StorePanelInMemory keeps Visus in step with it by removing any earlier source of the same
    /// name before adding the new one.
    /// </summary>
    public static class VisusHandler
    {
        // --- Raw source list of loaded panels ---
        public static List<string> Visus { get; private set; } = new List<string>();

        // --- New panel registry ---
        public static Dictionary<string, PanelMeta> CompiledPanels { get; private set; }
            = new Dictionary<string, PanelMeta>(StringComparer.OrdinalIgnoreCase);

        // Serializes all multi-step mutations and iteration/copy of CompiledPanels.
        // Held briefly; never held across I/O or async operations.
        internal static readonly object PanelsSync = new object();

        // Snapshots of CompiledPanels. Use these for any iteration outside the lock.
        public static IReadOnlyList<PanelMeta> SnapshotPanels()
        {
            // The copy is built while the lock is held, so callers can loop over the result, and
            // call methods that lock again, without blocking other writers.
            lock (PanelsSync) return LiveLotCollections.CopyNonNull(CompiledPanels.Values);
        }

        public static IReadOnlyList<string> SnapshotPanelNames()
        {
            lock (PanelsSync) return LiveLotCollections.CopyNonNull(CompiledPanels.Keys);
        }

        /// <summary>
        /// The out value is the same PanelMeta instance held in the registry, so UpdateVisuState's
        /// edits to it take effect in the registry with no SetPanel call.
        /// </summary>
        public static bool TryGetPanel(string name, out PanelMeta meta)
        {
            lock (PanelsSync) return CompiledPanels.TryGetValue(name, out meta);
        }

        public static bool HasPanel(string name)
        {
            lock (PanelsSync) return CompiledPanels.ContainsKey(name);
        }

        /// <summary>
        /// Overwrites any existing entry with the same name under the case-insensitive comparer, so
        /// a redeploy replaces the panel instead of adding a second one.
        /// </summary>
        internal static void SetPanel(string name, PanelMeta meta)
        {
            lock (PanelsSync) CompiledPanels[name] = meta;
        }

        /// <summary>
        /// Returns false when no panel has that name; RemoveVisu checks existence first and ignores
        /// this result.
        /// </summary>
        internal static bool RemovePanelEntry(string name)
        {
            lock (PanelsSync) return CompiledPanels.Remove(name);
        }

        internal static void ClearPanels()
        {
            lock (PanelsSync) CompiledPanels.Clear();
        }

        /// <summary>
        /// Invoked with a null argument on a thread-pool task after each PublishPanelToMqtt call
        /// and at the end of RefreshVisu; when no handler is set, the null-conditional call does
        /// nothing.
        /// </summary>
        public static Action<ConcurrentDictionary<string, MQTTUser>> OnBroadcastCatalog { get; set; }

        public static int GetPanelCount()
        {
            lock (PanelsSync) return CompiledPanels.Count;
        }

        /// <summary>
        /// Stays null until Initialize runs; RecompilePanelsReferencingModel checks it before
        /// persisting.
        /// </summary>
        private static string _visuFilePath;
        /// <summary>
        /// Passed as the client id on every publish this class makes, so all of its messages share
        /// one sender identity.
        /// </summary>
        private const string _brokerClientId = "SampleHostVisusHandler";

        // ------------------------------------------------------------------
        // Initialization
        // ------------------------------------------------------------------

        public static void Initialize()
        {
            // The path must be stored before loading, because the later Persist methods and
            // RemoveAllVisus write to _visuFilePath rather than to the loader's argument.
            _visuFilePath = StationRuntime.ConfigPathVisu;
            LoadVisusFromFile(_visuFilePath);
        }

        private static void LoadVisusFromFile(string filePath)
        {
            // A missing file yields empty content, so parsing finds no chunks. The next line
            // creates an empty file so later reads and rewrites find it.
            string fileContent = File.Exists(filePath) ? File.ReadAllText(filePath) : string.Empty;
            if (!File.Exists(filePath)) File.WriteAllText(filePath, string.Empty);
            ParseVisus(fileContent);
        }

        /// <summary>
        /// Startup loader: each chunk is compiled, stored and published, with nothing written back,
        /// since the file is already the source. The counter rises for every chunk, failed ones
        /// included. With a VisuLimit of 5 and seven chunks, chunks six and seven are logged and
        /// skipped. Unlike AddSingleVisu, panels with unresolved MODEL bindings are not rejected
        /// here.
        /// </summary>
        private static async void ParseVisus(string visusText)
        {
            int count = 0;
            List<string> chunks = SplitVisusText(visusText);
            foreach (string chunk in chunks)
            {
                try
                {
                    count++;
                    if (count > TierLimits.VisuLimit || Licensing.LicenseManager.GetCurrentArtifactCount() + 1 > TierLimits.ArtifactLimit)
                    {
                        await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(ParseVisus),
                            "Visu or artifact limit reached",
                            "Tier of Broker limited. Please contact Calrorel: <a href=\"https://vendor.example/contact\">vendor.example</a>");
                        continue;
                    }
                    PanelMeta meta = ParseAndCompile(chunk);
                    // A null result means LoTVParser rejected the chunk, which is skipped without
                    // a log entry; an exception goes to the catch below and the loop moves to the
                    // next chunk.
                    if (meta != null) { StorePanelInMemory(meta); PublishPanelToMqtt(meta); await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(ParseVisus), "Loaded panel '" + meta.Name + "'", "Panel: {PanelName}", new object[] { meta.Name }); }
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(ParseVisus), "Failed to parse panel: " + ex.Message, "Error: {ErrorMessage}", new object[] { ex.Message });
                }
            }
        }

        // ------------------------------------------------------------------
        // AddVisu
        // ------------------------------------------------------------------

        public static CommandResult AddVisu(string visuText)
        {
            CommandResult cr = new CommandResult();
            try
            {
                // Unescaping runs before splitting so that literal backslash-n pairs from one-line
                // CLI input become real newlines; the split boundary needs a newline before each
                // DEFINE. A null argument throws here and ends up in the catch below.
                visuText = UnescapeVisuText(visuText);
                List<string> panels = SplitVisusText(visuText);
                // Each chunk is deployed on its own, so one failure does not block the rest. With
                // three chunks where two succeed, Success is true, Message reads "Deployed 2
                // panel(s): A, B", Errors holds the third's errors (or its Message when it has
                // none), and every chunk's warnings are merged.
                if (panels.Count > 1) { List<string> succeeded = new List<string>(); List<string> failures = new List<string>(); List<string> cumulativeWarnings = new List<string>(); foreach (string panel in panels) { CommandResult pr = AddSingleVisu(panel); if (pr.Success) succeeded.Add(pr.Message); else failures.AddRange(pr.Errors.Count > 0 ? pr.Errors : new List<string> { pr.Message }); if (pr.Warnings != null && pr.Warnings.Count > 0) cumulativeWarnings.AddRange(pr.Warnings); } cr.Success = succeeded.Count > 0; cr.Message = succeeded.Count > 0 ? $"Deployed {succeeded.Count} panel(s): {string.Join(", ", succeeded)}" : "No panels were deployed successfully."; cr.Errors = failures; cr.Warnings = cumulativeWarnings; return cr; }
                // Zero or one chunk: the whole text goes to AddSingleVisu and its result is
                // returned unchanged.
                return AddSingleVisu(visuText);
            }
            catch (Exception ex) { cr.Success = false; cr.Message = "Unexpected error adding panel."; cr.Errors.Add(ex.Message); return cr; }
        }

        private static CommandResult AddSingleVisu(string visuText)
        {
            // Deploy pipeline for one panel: compile, reject unresolved bindings, check tier
            // limits for new names only, retract the old published copy, then persist, store and
            // publish. The order matters, because the old topics and rules must be removed while
            // the previous PanelMeta, with its old visibility and share lists, can still be read.
            CommandResult cr = new CommandResult();
            try
            {
                PanelMeta meta = ParseAndCompile(visuText);
                if (meta == null) { cr.Success = false; cr.Message = "Failed to parse the panel definition."; cr.Errors.Add("LoTV parse error. Ensure source starts with DEFINE PANEL <name>."); return cr; }
                if (meta.Warnings != null && meta.Warnings.Count > 0) cr.Warnings.AddRange(meta.Warnings);
                // A panel with any unresolved MODEL binding is refused outright. Compiler warnings
                // containing "binding omitted" are copied into Errors; if none match, a generic
                // message is added so Errors is never empty.
                if (meta.UnresolvedModelBindings > 0) { cr.Success = false; cr.Message = $"Panel '{meta.Name}' has {meta.UnresolvedModelBindings} unresolved MODEL binding(s). " + "Deploy the referenced LOT model(s) before the panel."; foreach (string w in meta.Warnings) { if (w.Contains("binding omitted", StringComparison.Ordinal)) cr.Errors.Add(w); } if (cr.Errors.Count == 0) cr.Errors.Add("One or more BIND … TO MODEL references could not be resolved. " + "Ensure the model is deployed and redeploy the panel."); return cr; }
                // Looked up by the parsed name, so redeploying an existing panel is an update and
                // skips both tier-limit checks below.
                bool isUpdate = HasPanel(meta.Name);
                if (!isUpdate && GetPanelCount() >= TierLimits.VisuLimit) { cr.Success = false; cr.Message = $"Tier limit reached. Max {TierLimits.VisuLimit} panel(s). " + "Please contact Calrorel: <a href=\"https://vendor.example/contact\">Calrorel</a>"; return cr; }
                if (!isUpdate && Licensing.LicenseManager.GetCurrentArtifactCount() + 1 > TierLimits.ArtifactLimit) { cr.Success = false; cr.Message = $"Artifact budget exceeded. Max " + $"{TierLimits.ArtifactLimit} artifact(s) allowed on this tier. " + "Please contact Calrorel: <a href=\"https://vendor.example/contact\">Calrorel</a>"; return cr; }
                // Only a Published panel has visibility topics and rules to clear. Draft and
                // Archived panels go straight to replacement.
                if (isUpdate && TryGetPanel(meta.Name, out var existing) && existing.State == VisuState.Published)
                {
                    RetractVisuTopics(existing); VisuRuleGenerator.RemoveRules(existing.Name);
                }
                // PersistToFile reads the file again and swaps in this chunk by name.
                // StorePanelInMemory then updates both registries, and PublishPanelToMqtt
                // re-creates topics and rules if the new source is Published.
                PersistToFile(meta);
                StorePanelInMemory(meta);
                PublishPanelToMqtt(meta);
                cr.Success = true;
                cr.EntityName = meta.Name;
                // Message carries the bare panel name because AddVisu and AddVisuFile collect it
                // into their "Deployed n panel(s)" summaries.
                cr.Message = meta.Name;
                return cr;
            }
            catch (Exception ex) { cr.Success = false; cr.Message = "Unexpected error adding single panel."; cr.Errors.Add(ex.Message); return cr; }
        }

        // ------------------------------------------------------------------
        // RemoveVisu
        // ------------------------------------------------------------------

        public static CommandResult RemoveVisu(string visuName)
        {
            CommandResult cr = new CommandResult();
            try
            {
                // A null name throws here and is caught below. Whitespace is trimmed so "Main "
                // still finds "Main".
                visuName = visuName.Trim();
                if (!TryGetPanel(visuName, out var meta)) { cr.Success = false; cr.Message = "Panel '" + visuName + "' not found."; return cr; }
                // Topics and rules are cleared before the entry goes, because RetractVisuTopics
                // needs the stored visibility and share lists.
                if (meta.State == VisuState.Published) { RetractVisuTopics(meta); VisuRuleGenerator.RemoveRules(visuName); }
                RemovePanelEntry(visuName);
                // Visus holds raw text, so entries are matched by the name GetVisuName parses from
                // each source's first line.
                Visus.RemoveAll(s => GetVisuName(s)?.Equals(visuName, StringComparison.OrdinalIgnoreCase) ?? false);
                // The file is rebuilt from the registry, which no longer holds this panel.
                PersistAllToFile();
                // Sends an empty payload on the $SYS Visus topic for this name, the same topic
                // PublishPanelToMqtt filled with the source.
                StationRuntime.SendPublishOfTopic("$SYS/Calrorel/Visus/" + visuName, string.Empty, _brokerClientId, 1, true);
                cr.Success = true;
                cr.EntityName = visuName;
                cr.Message = visuName;
                return cr;
            }
            catch (Exception ex) { cr.Success = false; cr.Message = "Unexpected error removing panel."; cr.Errors.Add(ex.Message); return cr; }
        }

        // ------------------------------------------------------------------
        // RemoveAllVisus
        // ------------------------------------------------------------------

        public static CommandResult RemoveAllVisus()
        {
            CommandResult cr = new CommandResult();
            try
            {
                // The loop runs over a snapshot, so the registry can be cleared afterwards without
                // changing the loop's collection.
                foreach (PanelMeta meta in SnapshotPanels())
                {
                    if (meta.State == VisuState.Published) { RetractVisuTopics(meta); VisuRuleGenerator.RemoveRules(meta.Name); }
                    StationRuntime.SendPublishOfTopic("$SYS/Calrorel/Visus/" + meta.Name, string.Empty, _brokerClientId, 1, true);
                }
                ClearPanels();
                Visus.Clear();
                // Truncates the file to empty instead of deleting it, which matches what
                // LoadVisusFromFile creates when the file is missing.
                File.WriteAllText(_visuFilePath, string.Empty);
                cr.Success = true;
                cr.Message = "All panels removed.";
                return cr;
            }
            catch (Exception ex) { cr.Success = false; cr.Message = "Unexpected error removing all panels."; cr.Errors.Add(ex.Message); return cr; }
        }

        // ------------------------------------------------------------------
        // UpdateVisuState
        // ------------------------------------------------------------------

        public static CommandResult UpdateVisuState(string visuName, string stateStr)
        {
            CommandResult cr = new CommandResult();
            try
            {
                visuName = visuName.Trim();
                if (!TryGetPanel(visuName, out var meta)) { cr.Success = false; cr.Message = "Panel '" + visuName + "' not found."; return cr; }
                // Matching ignores case, and any value other than PUBLISHED or ARCHIVED falls back
                // to Draft: "archive" or a typo becomes Draft, not an error.
                VisuState newState = stateStr.ToUpperInvariant() switch { "PUBLISHED" => VisuState.Published, "ARCHIVED" => VisuState.Archived, _ => VisuState.Draft };
                VisuState oldState = meta.State;
                // State is set on both the registry entry and its Definition, so rule generation
                // reads the new value. SourceText is not edited, so PersistAllToFile keeps
                // whatever WITH STATE the source declared.
                meta.State = newState; meta.Definition.State = newState; meta.LastUpdated = DateTime.UtcNow;
                // Only transitions across Published do work: Published to Archived retracts topics
                // and rules, Draft to Published publishes them, and Draft to Archived changes only
                // the stored state.
                if (oldState == VisuState.Published && newState != VisuState.Published) { RetractVisuTopics(meta); VisuRuleGenerator.RemoveRules(visuName); }
                if (newState == VisuState.Published && oldState != VisuState.Published) { PublishVisuTopics(meta); VisuRuleGenerator.GenerateAndInstallRules(meta.Definition); }
                PersistAllToFile();
                cr.Success = true;
                cr.Message = $"Panel '{visuName}' state updated to {newState}.";
                return cr;
            }
            catch (Exception ex) { cr.Success = false; cr.Message = "Unexpected error updating panel state."; cr.Errors.Add(ex.Message); return cr; }
        }

        public static CommandResult UpdateVisuStateCommand(string argument)
        {
            if (string.IsNullOrWhiteSpace(argument)) return new CommandResult { Success = false, Message = "Usage: -updateVisuState <panelName> <DRAFT|PUBLISHED|ARCHIVED>" };
            // The split stops after two pieces, so everything after the first word is the state.
            // "Main PUBLISHED now" gives a state of "PUBLISHED now", which UpdateVisuState maps to
            // Draft.
            string[] parts = argument.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) return new CommandResult { Success = false, Message = "Usage: -updateVisuState <panelName> <DRAFT|PUBLISHED|ARCHIVED>" };
            return UpdateVisuState(parts[0], parts[1]);
        }

        // ------------------------------------------------------------------
        // ListPanels
        // ------------------------------------------------------------------

        public static CommandResult ListPanels()
        {
            CommandResult cr = new CommandResult();
            try
            {
                // Lists panels by republishing each one, which also reinstalls rules for Published
                // panels and queues a catalog broadcast per panel.
                foreach (PanelMeta p in SnapshotPanels()) PublishPanelToMqtt(p);
                cr.Success = true;
                cr.Message = $"Published {GetPanelCount()} panel(s).";
                return cr;
            }
            catch (Exception ex) { cr.Success = false; cr.Message = "Error listing panels: " + ex.Message; cr.Errors.Add(ex.Message); return cr; }
        }

        // ------------------------------------------------------------------
        // RefreshVisu
        // ------------------------------------------------------------------

        public static CommandResult RefreshVisu()
        {
            CommandResult cr = new CommandResult();
            int refreshed = 0;
            int skipped = 0;
            List<string> warnings = new List<string>();
            try
            {
                // Names come from a snapshot because SetPanel below changes the registry during
                // the loop.
                foreach (string name in SnapshotPanelNames())
                {
                    // An entry may have been removed since the snapshot was taken; such names are
                    // passed over without counting as skipped.
                    if (TryGetPanel(name, out PanelMeta existing))
                    {
                        try
                        {
                            // Recompiles from the stored source, so changes to models or the
                            // compiler show up without redeploying the panel.
                            PanelMeta fresh = ParseAndCompile(existing.SourceText);
                            if (fresh == null) { warnings.Add($"Panel '{name}': recompile returned null — source may be malformed."); skipped++; continue; }
                            // Runtime settings are carried over from the live entry, because
                            // UpdateVisuState changes State without touching the source, and
                            // recompiling alone would bring back the source's declared state.
                            fresh.State = existing.State;
                            fresh.Visibility = existing.Visibility;
                            fresh.SharedGroups = existing.SharedGroups;
                            fresh.SharedUsers = existing.SharedUsers;
                            SetPanel(name, fresh);
                            // Only the $SYS Visus topic is refreshed here, not the two other
                            // source topics that PublishPanelToMqtt writes.
                            StationRuntime.SendPublishOfTopic("$SYS/Calrorel/Visus/" + name, fresh.SourceText, _brokerClientId, 1, true);
                            if (fresh.State == VisuState.Published) { PublishVisuTopics(fresh); VisuRuleGenerator.GenerateAndInstallRules(fresh.Definition); }
                            refreshed++;
                        }
                        catch (Exception ex) { warnings.Add($"Panel '{name}': {ex.Message}"); skipped++; }
                    }
                }
                // A single catalog broadcast follows the whole refresh. Success stays true even
                // when panels are skipped, and their messages go into Errors.
                _ = Task.Run(() => OnBroadcastCatalog?.Invoke(null));
                cr.Success = true;
                cr.Message = $"Refreshed {refreshed} panel(s), {skipped} skipped." + (warnings.Count > 0 ? " Errors: " + string.Join("; ", warnings) : string.Empty);
                cr.Errors = warnings;
                return cr;
            }
            catch (Exception ex) { cr.Success = false; cr.Message = "Unexpected error during refresh: " + ex.Message; cr.Errors.Add(ex.Message); return cr; }
        }

        // ------------------------------------------------------------------
        // GetVisuCode
        // ------------------------------------------------------------------

        public static CommandResult GetVisuCode(string panelName)
        {
            CommandResult cr = new CommandResult();
            if (string.IsNullOrWhiteSpace(panelName)) { cr.Success = false; cr.Message = "Panel name cannot be empty."; return cr; }
            // On a miss, the names of all current panels are returned to help the caller pick one.
            if (!TryGetPanel(panelName.Trim(), out var meta)) { cr.Success = false; cr.Message = "Panel '" + panelName + "' not found."; cr.Errors.Add("Available panels: " + string.Join(", ", SnapshotPanelNames())); return cr; }
            cr.Success = true;
            cr.Message = meta.SourceText;
            return cr;
        }

        // ------------------------------------------------------------------
        // AddVisuFile — supports lot64: prefix for binary-safe CLI transport
        // ------------------------------------------------------------------

        public static CommandResult AddVisuFile(string argument)
        {
            CommandResult cr = new CommandResult();
            try
            {
                if (string.IsNullOrWhiteSpace(argument))
                {
                    cr.Success = false;
                    cr.Message = "Usage: -addVisuFile lot64:<base64-encoded .lot file content>";
                    return cr;
                }

                string decodedContent;

                string input = argument.Trim();
                // The lot64: prefix is matched case-insensitively. Its payload is base64 text that
                // decodes to UTF-8, so content with quotes or newlines survives CLI transport.
                if (input.StartsWith("lot64:", StringComparison.OrdinalIgnoreCase))
                {
                    string payload = input.Substring("lot64:".Length).Trim();
                    try
                    {
                        // Malformed base64 makes Convert.FromBase64String throw FormatException,
                        // which is reported as a usage error rather than falling into the generic
                        // catch.
                        byte[] rawBytes = System.Convert.FromBase64String(payload);
                        decodedContent = System.Text.Encoding.UTF8.GetString(rawBytes);
                    }
                    catch (FormatException fe)
                    {
                        cr.Success = false;
                        cr.Message = "Invalid base64 payload: " + fe.Message + ". Ensure the .lot file is base64-encoded without padding issues.";
                        return cr;
                    }
                }
                else
                {
                    // Without the prefix, the argument is treated like AddVisu input, with literal
                    // backslash-n pairs turned into newlines.
                    decodedContent = UnescapeVisuText(input);
                }

                // Unlike AddVisu, empty content is rejected here before any deploy is attempted.
                List<string> panels = SplitVisusText(decodedContent);
                if (panels.Count == 0)
                {
                    cr.Success = false;
                    cr.Message = "No DEFINE PANEL blocks found in the uploaded file.";
                    return cr;
                }

                List<string> succeeded = new List<string>();
                List<string> failures = new List<string>();
                foreach (string panel in panels)
                {
                    // Same per-chunk handling as AddVisu, except that per-panel warnings are not
                    // collected into the result.
                    CommandResult pr = AddSingleVisu(panel);
                    if (pr.Success) succeeded.Add(pr.Message);
                    else failures.AddRange(pr.Errors.Count > 0 ? pr.Errors : new List<string> { pr.Message });
                }

                cr.Success = succeeded.Count > 0;
                cr.Message = succeeded.Count > 0
                    ? $"Deployed {succeeded.Count} panel(s): {string.Join(", ", succeeded)}"
                    : "No panels were deployed successfully.";
                cr.Errors = failures;
                return cr;
            }
            catch (Exception ex) { cr.Success = false; cr.Message = "Unexpected error processing visu file: " + ex.Message; cr.Errors.Add(ex.Message); return cr; }
        }

        // ------------------------------------------------------------------
        // PRIVATE HELPERS
        // ------------------------------------------------------------------

        private static PanelMeta ParseAndCompile(string source)
        {
            // Returns null when parsing fails or yields no panel. Callers treat null as "not a
            // panel" and never see the parser's errors.
            LoTVParseResult result = LoTVParser.Parse(source);
            if (!result.Success || result.Panel == null) return null;

            PanelDefinition panel = result.Panel;

            string compiledJson;
            List<string> compilerWarnings = new List<string>();
            int unresolved = 0;
            // A compiler exception does not fail the panel: the panel is still returned with empty
            // CompiledA2UI, no compiler warnings and zero unresolved bindings. PublishVisuTopics
            // then skips the visibility topics.
            try
            {
                (compiledJson, compilerWarnings, unresolved) = A2UICompiler.Compile(panel);
            }
            catch (Exception ex)
            {
                // The log call is not awaited, so compilation returns without waiting for the
                // write.
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(A2UICompiler), "Compilation failed for '" + panel.Name + "': " + ex.Message, "Panel: {PanelName}", new object[] { panel.Name });
                compiledJson = string.Empty;
            }

            // The parser's own warning list is reused and compiler warnings are appended to it; a
            // new list is made only when the parser returned none.
            List<string> warnings = result.Warnings ?? new List<string>();
            if (compilerWarnings.Count > 0) warnings.AddRange(compilerWarnings);

            return new PanelMeta
            {
                Name = panel.Name,
                State = panel.State,
                Visibility = panel.Visibility,
                SharedGroups = panel.SharedGroups,
                SharedUsers = panel.SharedUsers,
                SourceText = source,
                CompiledA2UI = compiledJson,
                Definition = panel,
                LastUpdated = DateTime.UtcNow,
                Warnings = warnings,
                UnresolvedModelBindings = unresolved
            };
        }

        /// <summary>
        /// Recompiles every panel bound to the named model. A recompile only replaces the stored
        /// panel when it resolves all bindings, so a panel whose recompile still fails keeps its
        /// earlier compiled form.
        /// </summary>
        public static void RecompilePanelsReferencingModel(string modelName)
        {
            if (string.IsNullOrWhiteSpace(modelName)) return;

            foreach (PanelMeta meta in SnapshotPanels())
            {
                // Iterates a snapshot because StorePanelInMemory changes the registry inside the
                // loop.
                if (PanelReferencesModel(meta.Definition, modelName))
                {
                    PanelMeta recompiled = ParseAndCompile(meta.SourceText);
                    if (recompiled != null && recompiled.UnresolvedModelBindings <= 0)
                    {
                        // State and sharing are copied from the live entry for the same reason as
                        // in RefreshVisu.
                        recompiled.State = meta.State;
                        recompiled.Visibility = meta.Visibility;
                        recompiled.SharedGroups = meta.SharedGroups;
                        recompiled.SharedUsers = meta.SharedUsers;
                        StorePanelInMemory(recompiled);
                        // The whole file is rewritten once for each matching panel. The path check
                        // skips writing when Initialize has not yet set it.
                        if (!string.IsNullOrEmpty(_visuFilePath)) PersistAllToFile();
                        PublishPanelToMqtt(recompiled);
                    }
                }
            }
        }

        /// <summary>
        /// Matches whole-model or dotted member references without regard to case. For model
        /// "Pump", "pump" and "Pump.Speed" match but "Pump2.Speed" does not, because the prefix
        /// test requires the dot.
        /// </summary>
        private static bool PanelReferencesModel(PanelDefinition panel, string modelName)
        {
            if (panel?.Components == null) return false;

            foreach (ComponentDefinition comp in panel.Components)
            {
                foreach (DataBinding binding in comp.Bindings)
                {
                    if (binding.Source == BindSource.Model)
                    {
                        if (string.Equals(binding.Reference, modelName, StringComparison.OrdinalIgnoreCase))
                            return true;

                        if (binding.Reference != null && binding.Reference.StartsWith(modelName + ".", StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The registry and Visus are both updated, so neither keeps an older source under the same
        /// name.
        /// </summary>
        private static void StorePanelInMemory(PanelMeta meta)
        {
            SetPanel(meta.Name, meta);
            Visus.RemoveAll(s => GetVisuName(s)?.Equals(meta.Name, StringComparison.OrdinalIgnoreCase) ?? false);
            Visus.Add(meta.SourceText);
        }

        /// <summary>
        /// Every panel's source goes to three topics under $SYS, whatever its state. The first uses
        /// arguments 1 and true, the other two use 0 and false.
        /// </summary>
        private static void PublishPanelToMqtt(PanelMeta meta)
        {
            StationRuntime.SendPublishOfTopic(
                "$SYS/Calrorel/Visus/" + meta.Name,
                meta.SourceText, _brokerClientId, 1, true);

            StationRuntime.SendPublishOfTopic(
                "$SYS/Calrorel/VoT/Panels/" + meta.Name,
                meta.SourceText, _brokerClientId, 0, false);

            StationRuntime.SendPublishOfTopic(
                "$SYS/Calrorel/Visu/" + meta.Name,
                meta.SourceText, _brokerClientId, 0, false);

            // Visibility topics and rules exist only for Published panels. Calling this for an
            // already published panel sends them again and calls GenerateAndInstallRules again.
            if (meta.State == VisuState.Published)
            {
                PublishVisuTopics(meta);
                VisuRuleGenerator.GenerateAndInstallRules(meta.Definition);
            }

            // Queued on the thread pool, so publishing returns before any catalog handler runs.
            _ = Task.Run(() => OnBroadcastCatalog?.Invoke(null));
        }

        /// <summary>
        /// Publishes the compiled A2UI JSON, not the source, to each audience's topic. Public goes
        /// to one topic; Shared goes to one topic per group and per user; Private goes to one per
        /// listed user.
        /// </summary>
        private static void PublishVisuTopics(PanelMeta meta)
        {
            // An empty CompiledA2UI, for example after a compiler exception, means no visibility
            // topics are published.
            if (string.IsNullOrEmpty(meta.CompiledA2UI)) return;
            string json = meta.CompiledA2UI;
            switch (meta.Visibility)
            {
                case VisibilityMode.Public:
                    StationRuntime.SendPublishOfTopic("$Visu/Public/" + meta.Name, json, _brokerClientId, 1, true);
                    break;
                case VisibilityMode.Shared:
                    // With groups ["ops"] and users ["ann"], panel "Main" goes to
                    // $Visu/Groups/ops/Main and $Visu/Users/ann/Main.
                    if (meta.SharedGroups.Count > 0) foreach (string g in meta.SharedGroups) StationRuntime.SendPublishOfTopic("$Visu/Groups/" + g + "/" + meta.Name, json, _brokerClientId, 1, true);
                    foreach (string u in meta.SharedUsers) StationRuntime.SendPublishOfTopic("$Visu/Users/" + u + "/" + meta.Name, json, _brokerClientId, 1, true);
                    break;
                case VisibilityMode.Private:
                    foreach (string u in meta.SharedUsers) StationRuntime.SendPublishOfTopic("$Visu/Users/" + u + "/" + meta.Name, json, _brokerClientId, 1, true);
                    break;
            }
        }

        /// <summary>
        /// Mirrors PublishVisuTopics topic for topic, sending empty payloads. It must run with the
        /// visibility and share lists in force when the panel was published, or the old topics are
        /// not reached.
        /// </summary>
        private static void RetractVisuTopics(PanelMeta meta)
        {
            switch (meta.Visibility)
            {
                case VisibilityMode.Public: StationRuntime.SendPublishOfTopic("$Visu/Public/" + meta.Name, string.Empty, _brokerClientId, 1, true); break;
                case VisibilityMode.Shared:
                    foreach (string g in meta.SharedGroups) StationRuntime.SendPublishOfTopic("$Visu/Groups/" + g + "/" + meta.Name, string.Empty, _brokerClientId, 1, true);
                    foreach (string u in meta.SharedUsers) StationRuntime.SendPublishOfTopic("$Visu/Users/" + u + "/" + meta.Name, string.Empty, _brokerClientId, 1, true);
                    break;
                case VisibilityMode.Private:
                    foreach (string u in meta.SharedUsers) StationRuntime.SendPublishOfTopic("$Visu/Users/" + u + "/" + meta.Name, string.Empty, _brokerClientId, 1, true);
                    break;
            }
        }

        /// <summary>
        /// Reads the file back, drops any chunk whose parsed name matches, and appends the new
        /// source. Other panels in the file are kept as they are, even ones not loaded in memory.
        /// </summary>
        private static void PersistToFile(PanelMeta meta)
        {
            string fileContent = File.Exists(_visuFilePath) ? File.ReadAllText(_visuFilePath) : string.Empty;
            List<string> existing = SplitVisusText(fileContent);
            existing.RemoveAll(t => GetVisuName(t)?.Equals(meta.Name, StringComparison.OrdinalIgnoreCase) ?? false);
            existing.Add(meta.SourceText.Trim());
            // Chunks are joined with a blank line; SplitVisusText splits on DEFINE lines, so the
            // spacing only aids readability.
            File.WriteAllText(_visuFilePath, string.Join(Environment.NewLine + Environment.NewLine, existing));
        }

        private static void PersistAllToFile()
        {
            // Rebuilds the file entirely from registry snapshots, so file content follows memory,
            // not the previous file.
            List<string> sources = SnapshotPanels().Select(m => m.SourceText.Trim()).ToList();
            File.WriteAllText(_visuFilePath, string.Join(Environment.NewLine + Environment.NewLine, sources));
        }

        /// <summary>
        /// Lists only Published panels the user may see. A null user counts as having no groups, so
        /// only Public panels and panels naming the username directly qualify.
        /// </summary>
        public static string BuildCatalogJson(string username, MQTTUser user)
        {
            List<string> userGroups = user?.Groups ?? new List<string>();
            // Timestamps use a UTC ISO-8601 form with milliseconds, for example
            // 2000-01-01T12:00:00.000Z.
            string ts = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            // Title falls back to the panel name when the definition has none, and ViewTopic tells
            // the client which topic carries this user's copy of the panel.
            var items = SnapshotPanels()
                .Where(m => m.State == VisuState.Published && IsVisibleTo(m, username, userGroups))
                .Select(m => new { Name = m.Name, Title = m.Definition?.Title ?? m.Name, Visibility = m.Visibility.ToString().ToLowerInvariant(), State = "published", ViewTopic = ResolveViewTopic(m, username, userGroups), LastUpdated = m.LastUpdated.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") })
                .ToList();
            var catalog = new { Username = username, Panels = items, Timestamp = ts };
            return JsonSerializer.Serialize(catalog);
        }

        public static void PublishCatalogForUser(string username, MQTTUser user)
        {
            string json = BuildCatalogJson(username, user);
            // The catalog goes to the one shared $Visu/Catalog topic, with the username inside the
            // JSON showing whose catalog it is.
            if (json != null) StationRuntime.SendPublishOfTopic("$Visu/Catalog", json, _brokerClientId, 0, false);
        }

        /// <summary>
        /// All name comparisons ignore case. Shared is visible if the user is listed or shares any
        /// group; Private only if the user is listed; any other mode is hidden.
        /// </summary>
        private static bool IsVisibleTo(PanelMeta meta, string username, List<string> userGroups)
        {
            switch (meta.Visibility)
            {
                case VisibilityMode.Public: return true;
                case VisibilityMode.Shared: return meta.SharedUsers.Any(u => string.Equals(u, username, StringComparison.OrdinalIgnoreCase)) || meta.SharedGroups.Any(g => userGroups.Any(ug => string.Equals(ug, g, StringComparison.OrdinalIgnoreCase)));
                case VisibilityMode.Private: return meta.SharedUsers.Any(u => string.Equals(u, username, StringComparison.OrdinalIgnoreCase));
                default: return false;
            }
        }

        /// <summary>
        /// Public panels resolve to the public topic. Otherwise the first shared group the user
        /// belongs to wins, and if there is none, the per-user topic is returned: user "ann" in
        /// group "ops" sees $Visu/Groups/ops/Main.
        /// </summary>
        private static string ResolveViewTopic(PanelMeta meta, string username, List<string> userGroups)
        {
            if (meta.Visibility == VisibilityMode.Public) return "$Visu/Public/" + meta.Name;
            string matchingGroup = meta.SharedGroups.FirstOrDefault(g => userGroups.Any(ug => string.Equals(ug, g, StringComparison.OrdinalIgnoreCase)));
            if (matchingGroup != null) return "$Visu/Groups/" + matchingGroup + "/" + meta.Name;
            return "$Visu/Users/" + username + "/" + meta.Name;
        }

        /// <summary>
        /// Matches a WITH STATE clause whose value is not the bare word PUBLISHED. The quoted form
        /// "PUBLISHED" also matches, because the lookahead sees the quote first, and is rewritten
        /// unquoted.
        /// </summary>
        private static readonly Regex AgentPanelStateNonPublished = new Regex("WITH\\s+STATE\\s+(?!PUBLISHED\\b)(?:\"[^\"]*\"|'[^']*'|\\w+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex AgentPanelStateAny = new Regex("WITH\\s+STATE\\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Multiline makes ^ match at each line start, so the match index is the beginning of the
        /// first ADD COMPONENT line, where missing clauses are inserted.
        /// </summary>
        private static readonly Regex AgentFirstAddComponent = new Regex("^(\\s*)ADD\\s+COMPONENT\\b", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
        private static readonly Regex AgentPanelVisibilityNonPublic = new Regex("WITH\\s+VISIBILITY\\s+(?!PUBLIC\\b)(?:\"[^\"]*\"|'[^']*'|\\w+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex AgentPanelVisibilityAny = new Regex("WITH\\s+VISIBILITY\\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Forces every panel chunk to be Published and Public, so that a generated panel is
        /// visible once deployed. Null or blank input, or text without DEFINE blocks, is returned
        /// unchanged.
        /// </summary>
        public static string EnsureAgentPanelPublishingDefaults(string definition)
        {
            if (string.IsNullOrWhiteSpace(definition)) return definition;
            List<string> chunks = SplitVisusText(definition);
            if (chunks.Count == 0) return definition;
            // One chunk is rewritten in place without the extra joining, so its surrounding text
            // is not reformatted.
            if (chunks.Count == 1) return EnsureAgentPanelPublishingDefaultsSingle(chunks[0]);
            return string.Join(Environment.NewLine + Environment.NewLine, chunks.Select(EnsureAgentPanelPublishingDefaultsSingle));
        }

        private static string EnsureAgentPanelPublishingDefaultsSingle(string chunk)
        {
            string result = AgentPanelStateNonPublished.Replace(chunk, "WITH STATE PUBLISHED");
            // Every non-published STATE clause is rewritten. If the chunk has no STATE clause at
            // all, one is inserted before the first ADD COMPONENT; with no ADD COMPONENT line,
            // nothing is added.
            if (!AgentPanelStateAny.IsMatch(result)) { Match am = AgentFirstAddComponent.Match(result); if (am.Success) result = result.Insert(am.Index, "WITH STATE PUBLISHED\n"); }
            result = AgentPanelVisibilityNonPublic.Replace(result, "WITH VISIBILITY PUBLIC");
            if (!AgentPanelVisibilityAny.IsMatch(result)) { Match am = AgentFirstAddComponent.Match(result); if (am.Success) result = result.Insert(am.Index, "WITH VISIBILITY PUBLIC\n"); }
            return result;
        }

        private static List<string> SplitVisusText(string text)
        {
            // The lookahead split is zero-width, so each DEFINE keyword stays at the start of its
            // own chunk. Without Multiline, ^ matches only at the text start and \n marks every
            // later boundary.
            string boundaryPattern = @"(?=(?:^|\n)\s*DEFINE\s+(?:VISU|PANEL)\b)";
            string[] parts = Regex.Split(text ?? string.Empty, boundaryPattern, RegexOptions.IgnoreCase);
            // "DEFINE PANEL A\n...\nDEFINE VISU B\n..." gives two trimmed chunks. Non-blank text
            // before the first DEFINE becomes a chunk of its own, and null input gives an empty
            // list.
            return parts.Select(p => p.Trim()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        }

        /// <summary>
        /// Reads the name from the first line only, which must start with DEFINE PANEL or DEFINE
        /// VISU, ignoring case; otherwise the result is null.
        /// </summary>
        private static string GetVisuName(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Splitting on \n leaves a trailing \r from Windows line endings, which Trim removes.
            string firstLine = text.Split('\n')[0].Trim();
            string afterKeyword = null;
            if (firstLine.StartsWith("DEFINE PANEL", StringComparison.OrdinalIgnoreCase)) afterKeyword = firstLine.Substring("DEFINE PANEL".Length).TrimStart();
            else if (firstLine.StartsWith("DEFINE VISU", StringComparison.OrdinalIgnoreCase)) afterKeyword = firstLine.Substring("DEFINE VISU".Length).TrimStart();
            if (afterKeyword == null) return null;
            // A quoted name may hold spaces: DEFINE PANEL "Line Overview" WITH ... gives Line
            // Overview. An empty pair of quotes fails the ei > 1 test and falls through to the
            // word split.
            if (afterKeyword.StartsWith("\"")) { int ei = afterKeyword.IndexOf('"', 1); if (ei > 1) return afterKeyword.Substring(1, ei - 1); }
            string[] nameWords = afterKeyword.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (nameWords.Length == 0) return null;
            // An unquoted name is the first space-separated word, so DEFINE PANEL Main WITH STATE
            // DRAFT gives Main.
            return nameWords[0].Trim('"');
        }

        // ---- CLI escape normalization ------------------------------------

        private static string UnescapeVisuText(string text) => text.Replace("\\n", "\n");
    }
}
