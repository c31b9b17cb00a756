/*
 * Keeps a catalog of dashboard panels that are written as DEFINE PANEL or DEFINE VISU text blocks.
 * Initialize reads the visu file, splits it into blocks and parses each one with LoTVParser.
 * ParseAndCompile then builds a PanelMeta from the parsed panel and the output of A2UICompiler.
 * Each panel is held in a lock-guarded dictionary and in a list of source texts, written back to
 * the visu file and published over MQTT. Panel source goes to summary topics, while compiled
 * output goes to $Visu topics only while the panel is Published, along with the rules that
 * VisuRuleGenerator installs. Changes that touch MQTT go through BrokerHold, which ServerStarted
 * opens, and catalog listeners are told through a callback on a background task.
 */
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.MQTT;
using TalroTix.Station;
using TalroTix.Licensing;
using TalroTix.Users;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalroTix.Visus
{
    /// <summary>
    /// All state is static, and the file path is only set in Initialize, so Initialize has to run
    /// before any command that reads or writes the visu file.
    /// </summary>
    public static class VisusHandler
    {
        /// <summary>
        /// Holds one source text per panel. StorePanelInMemory and the remove methods match entries
        /// by the name that GetVisuName reads from the text's first line.
        /// </summary>
        public static List<string> Visus { get; private set; } = new();
        /// <summary>
        /// Keys are compared without regard to case, so deploying "main" replaces a panel stored as
        /// "Main". Every read and write in this class goes through helpers that take PanelsSync.
        /// </summary>
        public static Dictionary<string, PanelMeta> CompiledPanels { get; private set; }= new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Guards access to <see cref="CompiledPanels"/>.</summary>
        internal static readonly object PanelsSync = new object();

        /// <summary>
        /// Assigned only by Initialize. PersistToFile, PersistAllToFile and RemoveAllVisus all
        /// write to this path.
        /// </summary>
        private static string _visuFilePath;
        /// <summary>
        /// Passed as the sender on every publish this class makes, whether it goes directly or
        /// through BrokerHold.
        /// </summary>
        private const string _brokerClientId = "HelgaTorvinVisusHandler";

        /// <summary>
        /// Every BrokerHold publish is forwarded with level argument 1 and retain set to true. An
        /// empty payload sent this way clears the retained message on that topic, which is how the
        /// retract and remove methods withdraw panels.
        /// </summary>
        private static readonly MQTT.RetainedPublishHold BrokerHold = new MQTT.RetainedPublishHold(
            (topic, payload) => Station.StationRuntime.SendPublishOfTopic(topic, payload, _brokerClientId, 1, true));

        /// <summary>
        /// Copies the values while holding the lock, so callers can loop over the result and call
        /// SetPanel or RemovePanelEntry without changing the collection they are reading.
        /// </summary>
        public static IReadOnlyList<PanelMeta> SnapshotPanels()
        {
            lock (PanelsSync)
                return LiveLotCollections.CopyNonNull(CompiledPanels.Values);
        }

        public static IReadOnlyList<string> SnapshotPanelNames()
        {
            lock (PanelsSync)
                return LiveLotCollections.CopyNonNull(CompiledPanels.Keys);
        }

        /// <summary>
        /// The lookup ignores case, because the dictionary was built with OrdinalIgnoreCase. meta
        /// is default when the name is absent.
        /// </summary>
        public static bool TryGetPanel(string name, out PanelMeta meta)
        {
            lock (PanelsSync)
                return CompiledPanels.TryGetValue(name, out meta!);
        }

        public static bool HasPanel(string name)
        {
            lock (PanelsSync)
                return CompiledPanels.ContainsKey(name);
        }

        /// <summary>
        /// Adds the panel or replaces an existing entry with the same name, ignoring case.
        /// </summary>
        internal static void SetPanel(string name, PanelMeta meta)
        {
            lock (PanelsSync)
                CompiledPanels[name] = meta;
        }

        internal static bool RemovePanelEntry(string name)
        {
            lock (PanelsSync)
                return CompiledPanels.Remove(name);
        }

        internal static void ClearPanels()
        {
            lock (PanelsSync)
                CompiledPanels.Clear();
        }

        /// <summary>
        /// Opens BrokerHold, so that retained publishes made through it reach StationRuntime from
        /// this point on.
        /// </summary>
        public static void ServerStarted() => BrokerHold.Open();

        /// <summary>
        /// Fired after any panel catalog change (add, delete, state change, refresh, parse result).
        /// </summary>
        public static Action<ConcurrentDictionary<string, MQTTUser>>? OnBroadcastCatalog { get; set; }

        /// <summary>
        /// The callback runs on the thread pool with a null dictionary argument, so handlers must
        /// cope with null. The caller never waits for it or sees its exceptions.
        /// </summary>
        private static void BroadcastCatalog() =>
            Task.Run(() => OnBroadcastCatalog?.Invoke(null!));

        public static int GetPanelCount()
        {
            lock (PanelsSync)
                return CompiledPanels.Count;
        }

        /// <summary>
        /// Loading goes through ParseVisus, which is async void. Initialize can therefore return
        /// before every panel has been stored and logged.
        /// </summary>
        public static void Initialize()
        {
            _visuFilePath = StationRuntime.ConfigPathVisu;
            LoadVisusFromFile(_visuFilePath);
        }

        /// <summary>
        /// A missing file is created empty and treated as empty text. Empty text splits into zero
        /// segments, so no panels are loaded.
        /// </summary>
        private static void LoadVisusFromFile(string filePath)
        {
            var visuText = File.Exists(filePath) ? File.ReadAllText(filePath) : string.Empty;
            if (!File.Exists(filePath))
            {
                File.WriteAllText(filePath, "");
            }
            ParseVisus(visuText);
        }

        /// <summary>
        /// Loads panels at startup without writing to the file, since the text already came from
        /// it. Unlike AddSingleVisu, it does not reject panels with unresolved model bindings. Each
        /// segment's exception is caught and logged, so one bad block does not stop the rest.
        /// </summary>
        private static async void ParseVisus(string visusText)
        {
            var count = 0;
            var segments = SplitVisusText(visusText);
            foreach (var segment in segments)
            {
                try
                {
                    count++;
                    // count grows for every segment, including ones that later fail to parse. With
                    // VisuLimit 3, for example, the fourth and later segments are skipped and
                    // logged as limit errors. The artifact check asks whether one more artifact
                    // would go past ArtifactLimit.
                    if (count > TierLimits.VisuLimit || LicenseManager.GetCurrentArtifactCount() + 1 > TierLimits.ArtifactLimit)
                    {
                        await Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail,
                            "ParseVisus", "Visu or artifact limit reached",
                            $"Tier of Broker limited. Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel.example</a>");
                        continue;
                    }

                    // A null result means the parse failed. Such a segment is skipped with no log
                    // entry.
                    var meta = ParseAndCompile(segment);
                    if (meta != null)
                    {
                        StorePanelInMemory(meta);
                        PublishPanelToMqtt(meta);
                        await Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success,
                            "ParseVisus", $"Loaded panel '{meta.Name}'", "Panel: {PanelName}", meta.Name);
                    }
                }
                catch (Exception ex)
                {
                    await Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail,
                        "ParseVisus", $"Failed to parse panel: {ex.Message}", "Error: {ErrorMessage}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Turns literal backslash-n pairs into newlines, then splits the text into blocks. Several
        /// blocks are deployed one by one and merged into a single result. One block, or none, is
        /// passed whole to AddSingleVisu, and its parse decides the outcome.
        /// </summary>
        public static CommandResult AddVisu(string visuText)
        {
            var result = new CommandResult();
            try
            {
                visuText = UnescapeVisuText(visuText);
                var segments = SplitVisusText(visuText);
                if (segments.Count > 1)
                {
                    var successTexts = new List<string>();
                    var failures = new List<string>();
                    // Collect non-fatal warnings from all panels.
                    var allWarnings = new List<string>();
                    foreach (var segment in segments)
                    {
                        var segmentResult = AddSingleVisu(segment);
                        if (segmentResult.Success)
                            successTexts.Add(segmentResult.Message);
                        else
                            failures.AddRange(segmentResult.Errors.Count > 0 ? segmentResult.Errors : new List<string> { segmentResult.Message });
                        if (segmentResult.Warnings != null && segmentResult.Warnings.Count > 0)
                            allWarnings.AddRange(segmentResult.Warnings);
                    }
                    // The batch counts as successful when at least one panel deployed. For
                    // example, 2 successes and 1 failure give Success true, a message naming the 2
                    // panels, and 1 error.
                    result.Success = successTexts.Count > 0;
                    result.Message = successTexts.Count > 0
                        ? $"Deployed {successTexts.Count} panel(s): {string.Join(", ", successTexts)}"
                        : "No panels were deployed successfully.";
                    result.Errors = failures;
                    result.Warnings = allWarnings;
                    return result;
                }
                return AddSingleVisu(visuText);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Unexpected error adding panel.";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Deploys one block in this order: parse and compile, reject bad input, check tier limits,
        /// retract the old published copy, then write the file, store in memory and publish. Any
        /// exception returns a failure result instead of throwing.
        /// </summary>
        private static CommandResult AddSingleVisu(string visuText)
        {
            var result = new CommandResult();
            try
            {
                var meta = ParseAndCompile(visuText);
                if (meta == null)
                {
                    result.Success = false;
                    result.Message = "Failed to parse the panel definition.";
                    result.Errors.Add("LoTV parse error. Ensure source starts with DEFINE PANEL <name>.");
                    return result;
                }

                // Carry forward any non-fatal warnings from the parser and A2UI compiler.
                if (meta.Warnings != null && meta.Warnings.Count > 0)
                    result.Warnings.AddRange(meta.Warnings);

                // Unresolved model bindings reject the panel.
                if (meta.UnresolvedModelBindings > 0)
                {
                    result.Success = false;
                    result.Message = $"Panel '{meta.Name}' has {meta.UnresolvedModelBindings} unresolved MODEL binding(s). " +
                        "Deploy the referenced LOT model(s) before the panel.";
                    // Only warnings that contain "binding omitted" are copied into Errors. A
                    // generic error is added when none of them match.
                    foreach (var w in meta.Warnings)
                        if (w.Contains("binding omitted", StringComparison.Ordinal))
                            result.Errors.Add(w);
                    if (result.Errors.Count == 0)
                        result.Errors.Add("One or more BIND \u2026 TO MODEL references could not be resolved. Ensure the model is deployed and redeploy the panel.");
                    return result;
                }

                // Tier limits apply only to new names, so redeploying an existing panel succeeds
                // even at the limit. For example, with VisuLimit 5 and 5 panels stored, a sixth
                // name fails but redeploying one of the five goes through.
                bool isUpdate = HasPanel(meta.Name);
                if (!isUpdate && GetPanelCount() >= TierLimits.VisuLimit)
                {
                    LicenseManager.NoteLimitHit("maxVisus");
                    result.Success = false;
                    result.Message = $"Tier limit reached. Max {TierLimits.VisuLimit} panel(s). " +
                        "Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel</a>";
                    return result;
                }
                if (!isUpdate && LicenseManager.GetCurrentArtifactCount() + 1 > TierLimits.ArtifactLimit)
                {
                    LicenseManager.NoteLimitHit("maxArtifacts");
                    result.Success = false;
                    result.Message = $"Artifact budget exceeded. Max {TierLimits.ArtifactLimit} artifact(s) allowed on this tier. " +
                        "Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel</a>";
                    return result;
                }

                // Only retract when the existing panel is actually published.
                if (isUpdate && TryGetPanel(meta.Name, out var existing) &&
                    existing.State == VisuState.Published)
                {
                    // Retraction uses the existing panel's visibility and sharing lists. This
                    // clears topics the new definition might no longer publish.
                    RetractVisuTopics(existing);           // clear all visibility-specific topics
                    VisuRuleGenerator.RemoveRules(existing.Name); // remove auto-generated MQTT rules
                }

                // The file is written before memory changes. If the write throws, the catch
                // returns a failure and the dictionary and the Visus list are left unchanged.
                PersistToFile(meta);
                StorePanelInMemory(meta);
                PublishPanelToMqtt(meta);

                result.Success     = true;
                result.EntityName  = meta.Name;
                // Message holds just the panel name, which AddVisu and AddVisuFile join into their
                // "Deployed N panel(s)" text.
                result.Message     = meta.Name;
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Unexpected error adding single panel.";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Looks the panel up under its trimmed name, retracts it if Published, then removes it
        /// from the dictionary and the Visus list. The file is then rewritten from the remaining
        /// panels, and the retained summary topic is cleared with an empty payload.
        /// </summary>
        public static CommandResult RemoveVisu(string visuName)
        {
            var result = new CommandResult();
            try
            {
                visuName = visuName.Trim();
                if (!TryGetPanel(visuName, out var meta))
                {
                    result.Success = false;
                    result.Message = $"Panel '{visuName}' not found.";
                    return result;
                }

                if (meta.State == VisuState.Published)
                {
                    RetractVisuTopics(meta);
                    VisuRuleGenerator.RemoveRules(visuName);
                }

                RemovePanelEntry(visuName);
                Visus.RemoveAll(s => GetVisuName(s)?.Equals(visuName, StringComparison.OrdinalIgnoreCase) == true);
                // Runs after RemovePanelEntry, so the snapshot written to the file no longer
                // includes this panel.
                PersistAllToFile();

                BrokerHold.Publish($"$SYS/Calrorel/Visus/{visuName}", string.Empty);
                BroadcastCatalog();

                result.Success     = true;
                result.EntityName  = visuName;
                result.Message     = visuName;
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Unexpected error removing panel.";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Retracts every Published panel and clears each panel's retained summary topic. It then
        /// empties both in-memory stores and truncates the file to zero length.
        /// </summary>
        public static CommandResult RemoveAllVisus()
        {
            var result = new CommandResult();
            try
            {
                foreach (var meta in SnapshotPanels())
                {
                    if (meta.State == VisuState.Published)
                    {
                        RetractVisuTopics(meta);
                        VisuRuleGenerator.RemoveRules(meta.Name);
                    }
                    BrokerHold.Publish($"$SYS/Calrorel/Visus/{meta.Name}", string.Empty);
                }
                ClearPanels();
                Visus.Clear();
                File.WriteAllText(_visuFilePath, string.Empty);

                BroadcastCatalog();

                result.Success = true;
                result.Message = "All panels removed.";
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Unexpected error removing all panels.";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Changes the state on the stored PanelMeta object in place, since PanelMeta is a
        /// reference type. The new state is also written into the source text, so the file reloads
        /// with it. Only a move into or out of Published changes MQTT topics and rules.
        /// </summary>
        public static CommandResult UpdateVisuState(string visuName, string stateStr)
        {
            var result = new CommandResult();
            try
            {
                visuName = visuName.Trim();
                if (!TryGetPanel(visuName, out var meta))
                {
                    result.Success = false;
                    result.Message = $"Panel '{visuName}' not found.";
                    return result;
                }

                // Matching ignores case and surrounding spaces, so " published " maps to
                // Published. A null or unrecognized string gives null and the call fails.
                VisuState? newState = (stateStr ?? string.Empty).Trim().ToUpperInvariant() switch
                {
                    "DRAFT" => VisuState.Draft,
                    "PUBLISHED" => VisuState.Published,
                    "ARCHIVED" => VisuState.Archived,
                    _ => null
                };
                if (newState == null)
                {
                    result.Success = false;
                    result.Message = $"Unknown panel state '{stateStr}'. Use DRAFT, PUBLISHED or ARCHIVED.";
                    return result;
                }

                var oldState = meta.State;
                meta.State = newState.Value;
                meta.Definition.State = newState.Value;
                // Rewrites the source's WITH STATE clause so that PersistAllToFile and later
                // recompiles keep the new state.
                meta.SourceText = SetSourceStateClause(meta.SourceText, newState.Value);
                meta.LastUpdated = DateTime.UtcNow;

                // For example, PUBLISHED to DRAFT retracts the $Visu topics and removes the rules,
                // and DRAFT to PUBLISHED publishes and installs them. ARCHIVED to DRAFT falls into
                // neither branch and only persists.
                if (oldState == VisuState.Published && newState != VisuState.Published)
                {
                    RetractVisuTopics(meta);
                    VisuRuleGenerator.RemoveRules(visuName);
                }
                if (newState == VisuState.Published && oldState != VisuState.Published)
                {
                    PublishVisuTopics(meta);
                    VisuRuleGenerator.GenerateAndInstallRules(meta.Definition);
                }

                PersistAllToFile();
                if (newState != oldState)
                    BroadcastCatalog();

                result.Success = true;
                result.Message = $"Panel '{visuName}' state updated to {newState}.";
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Unexpected error updating panel state.";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Parses the command argument as a panel name, then the rest of the line. "Main PUBLISHED"
        /// gives "Main" and "PUBLISHED", which are passed to UpdateVisuState. A name that contains
        /// a space cannot be given this way.
        /// </summary>
        public static CommandResult UpdateVisuStateCommand(string argument)
        {
            if (string.IsNullOrWhiteSpace(argument))
            {
                return new CommandResult
                {
                    Success = false,
                    Message = "Usage: -updateVisuState <panelName> <DRAFT|PUBLISHED|ARCHIVED>"
                };
            }

            // At most two parts come back, so "Main PUBLISHED now" yields the state text
            // "PUBLISHED now", which UpdateVisuState rejects as unknown.
            var parts = argument.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                return new CommandResult
                {
                    Success = false,
                    Message = "Usage: -updateVisuState <panelName> <DRAFT|PUBLISHED|ARCHIVED>"
                };
            }

            return UpdateVisuState(parts[0], parts[1]);
        }

        /// <summary>
        /// Republishes every panel through PublishPanelToMqtt. This resends summary topics and
        /// reinstalls rules for Published panels, and the catalog is broadcast once per panel.
        /// </summary>
        public static CommandResult ListPanels()
        {
            var result = new CommandResult();
            try
            {
                foreach (var meta in SnapshotPanels())
                    PublishPanelToMqtt(meta);

                result.Success = true;
                result.Message = $"Published {GetPanelCount()} panel(s).";
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Error listing panels: {ex.Message}";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Recompiles every stored panel from its source text and republishes it. The result is
        /// always marked successful once the loop finishes, even when panels were skipped. Neither
        /// the file nor the Visus list is written here.
        /// </summary>
        public static CommandResult RefreshVisu()
        {
            var result       = new CommandResult();
            int refreshed    = 0;
            int skipped      = 0;
            var skipDetails  = new List<string>();
            try
            {
                foreach (var name in SnapshotPanelNames())
                {
                    // A panel removed after the name snapshot was taken is skipped without being
                    // counted.
                    if (!TryGetPanel(name, out var meta)) continue;

                    // Always recompile from source.
                    try
                    {
                        var compiled = ParseAndCompile(meta.SourceText);
                        if (compiled == null)
                        {
                            skipDetails.Add($"Panel '{name}': recompile returned null — source may be malformed.");
                            skipped++;
                            continue;
                        }
                        // Copies the stored state, visibility and sharing lists onto the fresh
                        // compile, so runtime values win over whatever the source text says.
                        compiled.State      = meta.State;
                        compiled.Visibility = meta.Visibility;
                        compiled.SharedGroups = meta.SharedGroups;
                        compiled.SharedUsers  = meta.SharedUsers;
                        SetPanel(name, compiled);
                        // Republishes the retained summary topic with the source text. Published
                        // panels also get their $Visu topics resent and their rules regenerated.
                        BrokerHold.Publish($"$SYS/Calrorel/Visus/{name}", compiled.SourceText);
                        if (compiled.State == VisuState.Published)
                        {
                            PublishVisuTopics(compiled);
                            VisuRuleGenerator.GenerateAndInstallRules(compiled.Definition);
                        }
                        refreshed++;
                    }
                    catch (Exception ex)
                    {
                        skipDetails.Add($"Panel '{name}': {ex.Message}");
                        skipped++;
                        continue;
                    }
                }

                BroadcastCatalog();

                result.Success = true;
                result.Message = $"Refreshed {refreshed} panel(s), {skipped} skipped."
                    + (skipDetails.Count > 0 ? " Errors: " + string.Join("; ", skipDetails) : string.Empty);
                result.Errors  = skipDetails;
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Unexpected error during refresh: " + ex.Message;
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Returns the stored source text in Message. The name is trimmed before the lookup, and
        /// when it is missing the available panel names are listed in Errors.
        /// </summary>
        public static CommandResult GetVisuCode(string panelName)
        {
            var result = new CommandResult();
            if (string.IsNullOrWhiteSpace(panelName))
            {
                result.Success = false;
                result.Message = "Panel name cannot be empty.";
                return result;
            }
            if (!TryGetPanel(panelName.Trim(), out var meta))
            {
                result.Success = false;
                result.Message = $"Panel '{panelName}' not found.";
                result.Errors.Add($"Available panels: {string.Join(", ", SnapshotPanelNames())}");
                return result;
            }
            result.Success = true;
            result.Message = meta.SourceText;
            return result;
        }

        /// <summary>
        /// Handles base64-encoded .lot file content via the -addVisuFile command channel.
        /// Format: "lot64:" followed by standard base64 encoding of the .lot file (one line).
        /// </summary>
        public static CommandResult AddVisuFile(string argument)
        {
            // A "lot64:" prefix, matched without regard to case, means the rest is base64 that is
            // decoded as UTF-8. Any other argument is treated as raw text with literal backslash-n
            // pairs. Unlike AddVisu, zero blocks is reported as an explicit failure.
            var result = new CommandResult();
            try
            {
                if (string.IsNullOrWhiteSpace(argument))
                {
                    result.Success = false;
                    result.Message = "Usage: -addVisuFile lot64:<base64-encoded .lot file content>";
                    return result;
                }

                string lotContent;
                var trimmed = argument.Trim();
                const string prefix = "lot64:";

                if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    var b64 = trimmed.Substring(prefix.Length).Trim();
                    try
                    {
                        // Bad base64 throws FormatException, which is caught and reported without
                        // attempting any panel.
                        var bytes = Convert.FromBase64String(b64);
                        lotContent = System.Text.Encoding.UTF8.GetString(bytes);
                    }
                    catch (FormatException fex)
                    {
                        result.Success = false;
                        result.Message = $"Invalid base64 payload: {fex.Message}. Ensure the .lot file is base64-encoded without padding issues.";
                        return result;
                    }
                }
                else
                {
                    // Fallback: treat the argument as raw .lot text (unescape literal \n)
                    lotContent = UnescapeVisuText(trimmed);
                }

                var segments = SplitVisusText(lotContent);
                if (segments.Count == 0)
                {
                    result.Success = false;
                    result.Message = "No DEFINE PANEL blocks found in the uploaded file.";
                    return result;
                }

                var successMessages = new List<string>();
                var allErrors = new List<string>();
                // Each block goes through AddSingleVisu on its own. A failing block does not stop
                // later ones, and overall success needs at least one deployed panel.
                foreach (var segment in segments)
                {
                    var segResult = AddSingleVisu(segment);
                    if (segResult.Success)
                        successMessages.Add(segResult.Message);
                    else
                        allErrors.AddRange(segResult.Errors.Count > 0
                            ? segResult.Errors
                            : new List<string> { segResult.Message });
                }

                result.Success = successMessages.Count > 0;
                result.Message = successMessages.Count > 0
                    ? $"Deployed {successMessages.Count} panel(s): {string.Join(", ", successMessages)}"
                    : "No panels were deployed successfully.";
                result.Errors = allErrors;
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Unexpected error processing visu file: {ex.Message}";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        // -------------------------------------------------------
        //  Internal helpers
        // -------------------------------------------------------

        private static PanelMeta ParseAndCompile(string source)
        {
            // Returns null when parsing fails or yields no panel. Compile returns a tuple of the
            // compiled output, its warnings and the number of unresolved model bindings.
            var parseResult = LoTVParser.Parse(source);
            if (!parseResult.Success || parseResult.Panel == null)
                return null;

            var panel = parseResult.Panel;
            string compiled;
            List<string> compileWarnings = new List<string>();

            int unresolvedModelBindings = 0;
            try
            {
                (compiled, compileWarnings, unresolvedModelBindings) = A2UICompiler.Compile(panel);
            }
            catch (Exception ex)
            {
                // Fail-open: if the A2UI compiler throws, store the panel with an empty compiled output.
                _ = Station.Logger.LogEventAsync(
                    Station.Logger.Level.Warning, Station.Logger.Outcome.Fail,
                    "A2UICompiler", $"Compilation failed for '{panel.Name}': {ex.Message}",
                    "Panel: {PanelName}", panel.Name);
                // After a compile failure the panel is still stored, with empty output.
                // PublishVisuTopics skips empty output, so such a panel can be Published yet have
                // no $Visu topic.
                compiled = string.Empty;
            }

            // Compile warnings are appended to the parser's own warning list when it has one. Both
            // kinds then reach AddSingleVisu through Warnings.
            var warnings = parseResult.Warnings ?? new List<string>();
            if (compileWarnings.Count > 0)
                warnings.AddRange(compileWarnings);

            // SourceText keeps the exact input. LastUpdated is stamped now and is what
            // BuildCatalogJson reports.
            return new PanelMeta
            {
                Name          = panel.Name,
                State         = panel.State,
                Visibility    = panel.Visibility,
                SharedGroups  = panel.SharedGroups,
                SharedUsers   = panel.SharedUsers,
                SourceText    = source,
                CompiledA2UI  = compiled,
                Definition    = panel,
                LastUpdated   = DateTime.UtcNow,
                Warnings      = warnings,
                UnresolvedModelBindings = unresolvedModelBindings
            };
        }

        /// <summary>
        /// Re-parses and re-compiles every panel that binds to the named LOT model,
        /// keeping only those whose bindings now all resolve.
        /// </summary>
        public static void RecompilePanelsReferencingModel(string modelName)
        {
            // Does nothing for a blank model name. Each panel that binds to the model is
            // recompiled, and the result is kept only when no binding is left unresolved. Stored
            // state, visibility and sharing are carried over, the whole file is rewritten for each
            // panel kept, and the panel is republished.
            if (string.IsNullOrWhiteSpace(modelName)) return;

            foreach (var meta in SnapshotPanels())
            {
                if (!PanelReferencesModel(meta.Definition, modelName))
                    continue;

                var recompiled = ParseAndCompile(meta.SourceText);
                if (recompiled == null || recompiled.UnresolvedModelBindings > 0)
                    continue;

                recompiled.State        = meta.State;
                recompiled.Visibility   = meta.Visibility;
                recompiled.SharedGroups = meta.SharedGroups;
                recompiled.SharedUsers  = meta.SharedUsers;
                StorePanelInMemory(recompiled);
                if (!string.IsNullOrEmpty(_visuFilePath))
                    PersistAllToFile();
                PublishPanelToMqtt(recompiled);
            }
        }

        /// <summary>
        /// A MODEL binding matches when its reference equals the model name, or starts with the
        /// name plus a dot, ignoring case. For model "Pump", "Pump" and "pump.speed" match but
        /// "Pumps.speed" does not. A null definition or component list gives false.
        /// </summary>
        private static bool PanelReferencesModel(PanelDefinition? panel, string modelName)
        {
            if (panel?.Components == null) return false;
            foreach (var comp in panel.Components)
            {
                foreach (var binding in comp.Bindings)
                {
                    if (binding.Source != BindSource.Model) continue;
                    if (string.Equals(binding.Reference, modelName, StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (binding.Reference != null &&
                        binding.Reference.StartsWith(modelName + ".", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces the panel in the dictionary by its parsed name. It also drops any Visus entry
        /// whose first-line name matches before adding the new source, so the list holds one text
        /// per name.
        /// </summary>
        private static void StorePanelInMemory(PanelMeta meta)
        {
            SetPanel(meta.Name, meta);
            Visus.RemoveAll(s => GetVisuName(s)?.Equals(meta.Name, StringComparison.OrdinalIgnoreCase) == true);
            Visus.Add(meta.SourceText);
        }

        /// <summary>
        /// Sends the source three times: to the retained summary topic through BrokerHold, and to
        /// two non-retained topics at level 0. Only Published panels also get their compiled $Visu
        /// topics and rules. Every call ends with a catalog broadcast.
        /// </summary>
        private static void PublishPanelToMqtt(PanelMeta meta)
        {
            // Publish the source text to the panel summary topic
            BrokerHold.Publish($"$SYS/Calrorel/Visus/{meta.Name}", meta.SourceText);

            // Publish source to VoT panel topics (not retained)
            Station.StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/VoT/Panels/{meta.Name}", meta.SourceText, _brokerClientId, 0, retain: false);

            // Publish source under $SYS/Calrorel/Visu/
            Station.StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/Visu/{meta.Name}", meta.SourceText, _brokerClientId, 0, retain: false);

            if (meta.State == VisuState.Published)
            {
                PublishVisuTopics(meta);
                VisuRuleGenerator.GenerateAndInstallRules(meta.Definition);
            }

            // Broadcast updated catalog
            BroadcastCatalog();
        }

        /// <summary>
        /// Topics follow visibility. Public panels use one shared topic, Shared panels use one
        /// topic per group and one per user, and Private panels use user topics only. For example,
        /// Shared "Line1" with groups ["ops"] and users ["u1"] goes to $Visu/Groups/ops/Line1 and
        /// $Visu/Users/u1/Line1.
        /// </summary>
        private static void PublishVisuTopics(PanelMeta meta)
        {
            // Empty compiled output, for example after a compile failure, publishes nothing.
            if (string.IsNullOrEmpty(meta.CompiledA2UI)) return;
            var a2ui = meta.CompiledA2UI;
            switch (meta.Visibility)
            {
                case VisibilityMode.Public:
                    BrokerHold.Publish($"$Visu/Public/{meta.Name}", a2ui);
                    break;
                case VisibilityMode.Shared:
                    foreach (var group in meta.SharedGroups)
                        BrokerHold.Publish($"$Visu/Groups/{group}/{meta.Name}", a2ui);
                    foreach (var user in meta.SharedUsers)
                        BrokerHold.Publish($"$Visu/Users/{user}/{meta.Name}", a2ui);
                    break;
                case VisibilityMode.Private:
                    foreach (var user in meta.SharedUsers)
                        BrokerHold.Publish($"$Visu/Users/{user}/{meta.Name}", a2ui);
                    break;
            }
        }

        /// <summary>
        /// Sends empty retained payloads to the same topics PublishVisuTopics would use. It must be
        /// given the old PanelMeta, because topics are worked out from that object's visibility and
        /// sharing lists.
        /// </summary>
        private static void RetractVisuTopics(PanelMeta meta)
        {
            switch (meta.Visibility)
            {
                case VisibilityMode.Public:
                    BrokerHold.Publish($"$Visu/Public/{meta.Name}", string.Empty);
                    break;
                case VisibilityMode.Shared:
                    foreach (var group in meta.SharedGroups)
                        BrokerHold.Publish($"$Visu/Groups/{group}/{meta.Name}", string.Empty);
                    foreach (var user in meta.SharedUsers)
                        BrokerHold.Publish($"$Visu/Users/{user}/{meta.Name}", string.Empty);
                    break;
                case VisibilityMode.Private:
                    foreach (var user in meta.SharedUsers)
                        BrokerHold.Publish($"$Visu/Users/{user}/{meta.Name}", string.Empty);
                    break;
            }
        }

        /// <summary>
        /// Reads the file, splits it into blocks and drops any block whose first-line name matches,
        /// ignoring case. It then appends the trimmed source and writes everything back with a
        /// blank line between blocks, so an updated panel moves to the end of the file.
        /// </summary>
        private static void PersistToFile(PanelMeta meta)
        {
            var existing = File.Exists(_visuFilePath) ? File.ReadAllText(_visuFilePath) : string.Empty;
            var visuList = SplitVisusText(existing);
            visuList.RemoveAll(t => GetVisuName(t)?.Equals(meta.Name, StringComparison.OrdinalIgnoreCase) == true);
            visuList.Add(meta.SourceText.Trim());
            File.WriteAllText(_visuFilePath, string.Join(Environment.NewLine + Environment.NewLine, visuList));
        }

        /// <summary>
        /// Rewrites the whole file from the in-memory snapshot, in dictionary enumeration order,
        /// with a blank line between blocks.
        /// </summary>
        private static void PersistAllToFile()
        {
            var texts = SnapshotPanels().Select(m => m.SourceText.Trim()).ToList();
            File.WriteAllText(_visuFilePath, string.Join(Environment.NewLine + Environment.NewLine, texts));
        }

        // -------------------------------------------------------
        //  Per-user selective publishing (on login)
        // -------------------------------------------------------

        /// <summary>
        /// Builds the per-user catalog JSON of published panels visible to the user,
        /// published to <c>$Visu/Catalog</c>.
        /// </summary>
        public static string BuildCatalogJson(string username, MQTTUser? user)
        {
            // A null user counts as belonging to no groups, so only Public panels and panels that
            // name the user directly are listed.
            var userGroups = user?.Groups ?? new List<string>();
            var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            // Only Published panels visible to the user are listed. Title falls back to the name,
            // and visibility is the lower-case enum name, such as "shared".
            var publishedVisible = SnapshotPanels()
                .Where(m => m.State == VisuState.Published && IsVisibleTo(m, username, userGroups))
                .Select(m => new
                {
                    name        = m.Name,
                    title       = m.Definition?.Title ?? m.Name,
                    visibility  = m.Visibility.ToString().ToLowerInvariant(),
                    state       = "published",
                    viewTopic   = ResolveViewTopic(m, username, userGroups),
                    lastUpdated = m.LastUpdated.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                })
                .ToList();

            // Serializes to an object holding user, panels and generatedAt, for example
            // {"user":"u1","panels":[...],"generatedAt":"..."}.
            var payload = new
            {
                user        = username,
                panels      = publishedVisible,
                generatedAt = now
            };
            return JsonSerializer.Serialize(payload);
        }

        public static void PublishCatalogForUser(string username, MQTTUser user)
        {
            // The JSON goes out on the single non-retained $Visu/Catalog topic, not on a topic per
            // user.
            var json = BuildCatalogJson(username, user);
            if (json != null)
            {
                Station.StationRuntime.SendPublishOfTopic(
                    "$Visu/Catalog", json, _brokerClientId, 0, retain: false);
            }
        }

        /// <summary>
        /// Name and group matches ignore case. Shared panels match by user or by any shared group.
        /// Private panels match by user only, and group membership is ignored. Any other visibility
        /// value hides the panel.
        /// </summary>
        private static bool IsVisibleTo(PanelMeta meta, string username, List<string> userGroups)
        {
            return meta.Visibility switch
            {
                VisibilityMode.Public  => true,
                VisibilityMode.Shared  => meta.SharedUsers.Any(u => string.Equals(u, username, StringComparison.OrdinalIgnoreCase))
                                       || meta.SharedGroups.Any(g => userGroups.Any(ug => string.Equals(ug, g, StringComparison.OrdinalIgnoreCase))),
                // Private: only users explicitly granted access in SHARED WITH USERS receive the panel.
                VisibilityMode.Private => meta.SharedUsers.Any(u => string.Equals(u, username, StringComparison.OrdinalIgnoreCase)),
                _                      => false
            };
        }

        /// <summary>
        /// Public panels always use the public topic. Otherwise the first shared group the user
        /// belongs to wins over the per-user topic. For example, a user who is in group "ops" and
        /// also named in the user list gets $Visu/Groups/ops/&lt;name&gt;.
        /// </summary>
        private static string ResolveViewTopic(PanelMeta meta, string username, List<string> userGroups)
        {
            if (meta.Visibility == VisibilityMode.Public)
                return $"$Visu/Public/{meta.Name}";

            var matchedGroup = meta.SharedGroups.FirstOrDefault(g =>
                userGroups.Any(ug => string.Equals(ug, g, StringComparison.OrdinalIgnoreCase)));

            return matchedGroup != null
                ? $"$Visu/Groups/{matchedGroup}/{meta.Name}"
                : $"$Visu/Users/{username}/{meta.Name}";
        }

        // Matches WITH STATE with any value that is not PUBLISHED (unquoted token or quoted string).
        static readonly Regex AgentPanelStateNonPublished = new(
            @"WITH\s+STATE\s+(?!PUBLISHED\b)(?:""[^""]*""|'[^']*'|\w+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Detects whether any WITH STATE clause is still present after the replacement, to decide
        /// whether a default has to be inserted.
        /// </summary>
        static readonly Regex AgentPanelStateAny = new(
            @"WITH\s+STATE\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // First ADD COMPONENT (start of each DEFINE PANEL chunk) for default anchor.
        static readonly Regex AgentFirstAddComponent = new(
            @"^(\s*)ADD\s+COMPONENT\b", RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Works the same way as the state pattern. WITH VISIBILITY SHARED becomes WITH VISIBILITY
        /// PUBLIC, and so does a quoted "PUBLIC", because the lookahead sees the quote rather than
        /// the word.
        /// </summary>
        static readonly Regex AgentPanelVisibilityNonPublic = new(
            @"WITH\s+VISIBILITY\s+(?!PUBLIC\b)(?:""[^""]*""|'[^']*'|\w+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Detects any remaining WITH VISIBILITY clause, whatever its value.
        /// </summary>
        static readonly Regex AgentPanelVisibilityAny = new(
            @"WITH\s+VISIBILITY\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Ensures each DEFINE PANEL / DEFINE VISU chunk is published for immediate runtime:
        /// replaces non-PUBLISHED WITH STATE with PUBLISHED; inserts WITH STATE PUBLISHED before
        /// the first ADD COMPONENT if none was set; does the same for WITH VISIBILITY (replaces non-PUBLIC, or inserts PUBLIC).
        /// </summary>
        public static string EnsureAgentPanelPublishingDefaults(string definition)
        {
            // Blank input comes back unchanged. Otherwise the text is split into blocks, and each
            // block is trimmed by SplitVisusText. A single block is returned alone, and several
            // are rejoined with a blank line, so outer whitespace is not kept.
            if (string.IsNullOrWhiteSpace(definition)) return definition;
            var chunks = SplitVisusText(definition);
            if (chunks.Count == 0) return definition;
            if (chunks.Count == 1) return EnsureAgentPanelPublishingDefaultsSingle(chunks[0]);
            return string.Join(Environment.NewLine + Environment.NewLine,
                chunks.Select(EnsureAgentPanelPublishingDefaultsSingle));
        }

        private static string EnsureAgentPanelPublishingDefaultsSingle(string chunk)
        {
            // Every non-PUBLISHED value is replaced. For example, WITH STATE DRAFT and WITH STATE
            // "PUBLISHED" in quotes both become WITH STATE PUBLISHED.
            var t = AgentPanelStateNonPublished.Replace(chunk, "WITH STATE PUBLISHED");
            if (!AgentPanelStateAny.IsMatch(t))
            {
                // The match starts at the beginning of the ADD COMPONENT line, indentation
                // included. The clause goes on its own line there and the ADD line keeps its
                // indentation. With no ADD COMPONENT, nothing is inserted.
                var m = AgentFirstAddComponent.Match(t);
                if (m.Success)
                    t = t.Insert(m.Index, "WITH STATE PUBLISHED\n");
            }

            // Visibility is handled only after state, and the same first-ADD-COMPONENT anchor is
            // looked up again on the updated text.
            t = AgentPanelVisibilityNonPublic.Replace(t, "WITH VISIBILITY PUBLIC");
            if (!AgentPanelVisibilityAny.IsMatch(t))
            {
                var m = AgentFirstAddComponent.Match(t);
                if (m.Success)
                    t = t.Insert(m.Index, "WITH VISIBILITY PUBLIC\n");
            }

            return t;
        }

        private static List<string> SplitVisusText(string text)
        {
            // Splits at a zero-width lookahead placed at the start of the text or just before a
            // newline, followed by optional whitespace and DEFINE VISU or DEFINE PANEL, ignoring
            // case. The DEFINE line stays inside its own block. A DEFINE that appears mid-line
            // does not start a new block.
            var pattern = @"(?=(?:^|\n)\s*DEFINE\s+(?:VISU|PANEL)\b)";
            var parts = Regex.Split(text ?? string.Empty, pattern, RegexOptions.IgnoreCase);
            // Null input becomes an empty list. The empty part produced by a split at position 0
            // is dropped, and any text before the first DEFINE is kept as a block of its own.
            return parts.Select(p => p.Trim()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        }

        /// <summary>
        /// Reads only the first line, which must start with "DEFINE PANEL" or "DEFINE VISU"
        /// separated by one space, ignoring case. Otherwise it returns null. `DEFINE PANEL "Main
        /// Hall" WITH …` gives Main Hall, and `DEFINE PANEL Main WITH …` gives Main.
        /// </summary>
        private static string GetVisuName(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var firstLine = text.Split('\n').First().Trim();
            string remainder = null;
            if (firstLine.StartsWith("DEFINE PANEL", StringComparison.OrdinalIgnoreCase))
                remainder = firstLine.Substring("DEFINE PANEL".Length).TrimStart();
            else if (firstLine.StartsWith("DEFINE VISU", StringComparison.OrdinalIgnoreCase))
                remainder = firstLine.Substring("DEFINE VISU".Length).TrimStart();
            if (remainder == null) return null;
            if (remainder.StartsWith("\"", StringComparison.Ordinal))
            {
                var close = remainder.IndexOf('"', 1);
                if (close > 1) return remainder.Substring(1, close - 1);
            }
            // For names without quotes, tokens are split on spaces only, and the first one is
            // returned with any quote characters trimmed from its ends.
            var tokens = remainder.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) return null;
            return tokens[0].Trim('"');
        }

        /// <summary>
        /// Only two-character backslash-n sequences are converted. Other escape sequences stay as
        /// they are.
        /// </summary>
        private static string UnescapeVisuText(string text) => text.Replace("\\n", "\n");

        /// <summary>
        /// Replaces only the first WITH STATE clause, using the enum name in upper case, for
        /// example WITH STATE ARCHIVED. With no clause, one is inserted before the first ADD
        /// COMPONENT. With neither present, the source comes back unchanged.
        /// </summary>
        private static string SetSourceStateClause(string source, VisuState state)
        {
            var clause = "WITH STATE " + state.ToString().ToUpperInvariant();
            var any = new Regex(@"WITH\s+STATE\s+(?:""[^""]*""|'[^']*'|\w+)", RegexOptions.IgnoreCase);
            if (any.IsMatch(source)) return any.Replace(source, clause, 1);
            var m = AgentFirstAddComponent.Match(source);
            return m.Success ? source.Insert(m.Index, clause + "\n") : source;
        }
    }

}
