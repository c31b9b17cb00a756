/*
 * Manages broker projects, each a folder of notebook files under ProjectsRoot. It imports projects
 * from git, a local folder, a zip file or a zip64: base64 payload, and it can duplicate, export or
 * remove them. LoadProject parses every notebook and mounts models, actions, routes, agents,
 * rules, Python scripts, themes, panels and Things into the live runtimes, recording in the
 * ownership store which project loaded each entity. Unload, remove and reload tear down exactly
 * those recorded entities. The active project name is kept in a small state file so it can be
 * restored after a restart. Every state change is mirrored to retained MQTT topics: the project
 * list, the active project, per-project manifests and the ownership map.
 */
using System.Text.Json;
using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Models;
using TalroTix.Routes;
using TalroTix.Rules;
using TalroTix.Python;
using TalroTix.Station;
using TalroTix.Users;
using TalroTix.VoT;
using TalroTix.MQTT;
using TalroTix.Visus;
using TalroTix.Things;

namespace TalroTix.Projects;

/// <summary>
/// Every member is static, and ProjectsRoot stays null until Initialize runs, so the public methods
/// that build paths with Path.Combine(ProjectsRoot, …) throw ArgumentNullException if they are
/// called before startup has run Initialize.
/// </summary>
public static class ProjectManager
{
    // Zip import caps (zip-bomb mitigation).
    public const long MaxZipUncompressedBytes = 256 * 1024 * 1024;
    /// <summary>
    /// ExtractZipArchiveSafely counts every entry, directory rows included, and throws on the
    /// 20,001st. The byte cap above, 268,435,456 bytes, is compared against the running sum of the
    /// declared uncompressed lengths of file entries only.
    /// </summary>
    public const int MaxZipEntries = 20_000;

    /// <summary>Reserved directory under ProjectsRoot for bare git repos (not importable as a project).</summary>
    public const string GitStoresDirectoryName = ".git-stores";

    /// <summary>
    /// Retained topic holding the JSON array built by BuildProjectsListJson; it is rewritten after
    /// every add, remove, duplicate, load and unload.
    /// </summary>
    private const string ProjectsListTopic = "$SYS/Calrorel/Projects/list";
    /// <summary>
    /// Retained topic carrying either {"active":name,"status":"loaded"} or {"status":"unloaded"},
    /// written by PublishActiveProjectRetained.
    /// </summary>
    private const string ProjectsActiveTopic = "$SYS/Calrorel/Projects/active";
    /// <summary>
    /// Retained topic carrying the ownership publication; it is republished whenever ownership
    /// records change.
    /// </summary>
    private const string EntitiesOwnershipTopic = "$SYS/Calrorel/Entities/ownership";
    /// <summary>
    /// Client identity used for every retained publish and every retraction sent from this class,
    /// always at QoS 0.
    /// </summary>
    private const string InternalMqttClientId = "MiraHolt";

    // Runtime caches rebuilt from the ownership store.
    private static readonly HashSet<string> ProjectLoadedThemeNames =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both name sets hold only entries owned by the active project and are refilled from the
    /// ownership store by RebuildOwnershipProjections; the case-insensitive comparer makes "Foo"
    /// and "foo" one entry. RemoveAllProjectRules reads the rule set to decide which retained rule
    /// topics to clear.
    /// </summary>
    private static readonly HashSet<string> ProjectLoadedRuleNames =
        new(StringComparer.OrdinalIgnoreCase);

    // Test seam for the shared Thing runtime.
    internal static Func<ThingManager> ThingRuntime { get; set; } =
        () => ThingManager.Shared;

    /// <summary>
    /// Null means the broker runs standalone. It is assigned only after every entity of a load has
    /// been mounted, and UnloadProject clears it before tearing anything down. Other methods
    /// compare against it ignoring case.
    /// </summary>
    public static string ActiveProject { get; private set; }
    /// <summary>
    /// Absolute folder of the active project; WriteBackAndCommit and the notebook write helpers
    /// resolve files against it, so it must be set whenever ActiveProject is.
    /// </summary>
    public static string ActiveProjectPath { get; private set; }
    /// <summary>
    /// Set only by Initialize; it is the parent of every project folder and of the reserved
    /// git-store folder.
    /// </summary>
    public static string ProjectsRoot { get; private set; }

    // Resolves the current ownership file, falling back to the legacy name.
    internal static string EntityOwnershipPath =>
        LotStateFiles.Resolve(
            "project-entity-ownership.json",
            "Tom.Brook.project-rules.json");

    /// <summary>
    /// Holds a JSON object of the form {"project":"name"}; PersistActiveProjectState writes or
    /// deletes it and ReadPersistedActiveProject reads it back at startup.
    /// </summary>
    internal static string ActiveProjectStatePath =>
        Path.Combine(StationRuntime.CFBasePath, "bin", "active-project.json");

    /// <summary>
    /// Ensures the projects directory exists. Called once during station startup.
    /// </summary>
    public static void Initialize()
    {
        // Must run before any other member here, because every project path, including the
        // git-store path, is derived from ProjectsRoot.
        ProjectsRoot = Path.Combine(StationRuntime.CFBasePath, "projects");
        // CreateDirectory does nothing when the folder already exists, so repeated startups keep
        // existing projects.
        Directory.CreateDirectory(ProjectsRoot);

        // The in-memory store is reset before loading so its records come only from what
        // LoadOrMigrate reads or builds.
        EntityOwnershipStore.Reset();
        // The persisted active project and an iterator over all running entities are handed over;
        // the iterator is lazy, so the live handlers are only walked if LoadOrMigrate actually
        // enumerates it.
        EntityOwnershipStore.LoadOrMigrate(
            EntityOwnershipPath,
            ReadPersistedActiveProject(),
            EnumerateRunningEntitiesForMigration());
        // ActiveProject is still null right after startup, so this normally leaves both name sets
        // empty until a project is loaded.
        RebuildOwnershipProjections();
    }

    /// <summary>
    /// Restores the project that was active before the last broker restart,
    /// reading the persisted state file written on every load/unload. Loads
    /// through the full project path, which reconciles the ownership records
    /// with disk.
    /// </summary>
    public static CommandResult RestoreLastActiveProject()
    {
        // Success is reported even when nothing is restored: an already active project or a
        // missing state file is not an error.
        var result = new CommandResult { Success = true };
        // A project loaded earlier in this run takes precedence over the remembered one.
        if (!string.IsNullOrEmpty(ActiveProject))
        {
            result.Message = $"Project '{ActiveProject}' is already active.";
            return result;
        }

        // Null when the state file is missing, malformed or has no usable project name.
        var projectName = ReadPersistedActiveProject();
        if (string.IsNullOrEmpty(projectName))
        {
            result.Message = "No previously active project to restore.";
            return result;
        }

        var projectPath = Path.Combine(ProjectsRoot, projectName);
        // The remembered folder no longer exists, so the state file is deleted to stop every later
        // restart from trying again; the broker stays standalone.
        if (!Directory.Exists(projectPath))
        {
            PersistActiveProjectState(null);
            result.Message = $"Previously active project '{projectName}' was not found; broker remains standalone.";
            return result;
        }

        // Goes through LoadProject rather than LoadProjectFromPath so the persisted name is
        // trimmed and validated like a user-supplied one.
        return LoadProject(projectName);
    }

    /// <summary>Bare git store for a project (sibling of <c>projects/</c>, never a child folder).</summary>
    public static string GetGitStorePath(string projectName) =>
        Path.Combine(ProjectsRoot, GitStoresDirectoryName, projectName);

    /// <summary>
    /// Publishes current project state with retained flags (broker restart / late subscribe).
    /// Clients that connect after boot still receive project list and active project.
    /// </summary>
    public static void PublishRetainedState()
    {
        // Refreshes all retained project topics in this order: list, active project, per-project
        // manifests, then ownership. Each individual publish catches its own exceptions, so one
        // failed topic does not stop the others.
        RefreshRetainedProjectsList();
        PublishActiveProjectRetained(ActiveProject);
        PublishAllProjectManifests();
        PublishEntityOwnershipRetained();
    }

    /// <summary>
    /// Idempotent git-store readiness for a project's work tree: one-time
    /// inline→bare migration when needed, then init and an initial commit
    /// when no store exists yet.
    /// Used after project creation and before load persists repo metadata.
    /// </summary>
    public static void EnsureProjectGitStore(string projectName, string workTree)
    {
        // Without git the project is kept as plain files and no store is created; callers continue
        // as normal.
        if (!GitHelper.IsGitInstalled())
        {
            return;
        }

        // MigrateInlineGitIfPresent runs before the store check below, so that check sees whatever
        // the migration produced.
        var ctx = new ProjectGitContext(projectName, workTree);
        GitHelper.MigrateInlineGitIfPresent(ctx);

        // An existing store ends the call, which keeps repeated calls from creating further
        // initial commits.
        if (GitHelper.HasProjectGitStore(projectName))
        {
            return;
        }

        // Init and InitialCommit run in this order, only for a project that has no store yet.
        GitHelper.Init(ctx);
        GitHelper.InitialCommit(ctx);
    }

    /// <summary>
    /// Loads a project from a directory. Serializes LOT notebooks into the in-memory database.
    /// Only one project can be active at a time.
    /// </summary>
    public static CommandResult LoadProject(string projectName)
    {
        // Validates the name and folder, then delegates all loading work to LoadProjectFromPath.
        var result = new CommandResult();

        // A null name stays null through the conditional access and is rejected below together
        // with blank names; surrounding spaces are removed, so " demo " loads demo.
        projectName = projectName?.Trim();
        if (string.IsNullOrEmpty(projectName))
        {
            result.Success = false;
            result.Message = "Project name is required.";
            return result;
        }

        // Rejects the reserved git-store folder name, any name holding '/' or '\', and any name
        // with characters invalid in file names.
        if (!TryValidateProjectName(projectName, out var nameError))
        {
            result.Success = false;
            result.Message = nameError;
            return result;
        }

        // The folder must exist directly under ProjectsRoot; missing folders yield a failure that
        // names the full path.
        var absolutePath = Path.Combine(ProjectsRoot, projectName);
        if (!Directory.Exists(absolutePath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found at '{absolutePath}'.";
            return result;
        }

        // The trimmed and validated name becomes the ActiveProject value once the load finishes.
        return LoadProjectFromPath(projectName, absolutePath);
    }

    /// <summary>
    /// Loads a project from a known directory path, independent from the configured
    /// projects store.
    /// </summary>
    public static CommandResult LoadProjectFromPath(string projectName, string absolutePath)
    {
        // Load pipeline: parse and dedupe notebooks, tear down the previous project's entities,
        // mount each entity kind in a fixed order, wire events, persist state, then build and
        // publish the manifest.
        var result = new CommandResult();

        // Unlike LoadProject, no name validation happens here; only the folder's existence is
        // checked.
        if (string.IsNullOrEmpty(absolutePath) || !Directory.Exists(absolutePath))
        {
            result.Success = false;
            result.Message = $"Project directory not found: '{absolutePath}'.";
            return result;
        }

        // Kept as a separate local so every ownership record and Thing call below uses the same
        // folder.
        var projectPath = absolutePath;

        try
        {
            // Step 1: Deserialize LOT notebooks FIRST to get in-memory entities (not yet registered/parsed)
            var parseResult = LotnbParser.ParseDirectory(projectPath);
            LotnbParser.DedupeEntities(parseResult);

            // The load is refused only when nothing parsed at all and errors occurred. An empty
            // project with no errors still loads, and a partly failing parse loads what it can
            // with the errors carried as warnings. Returning here happens before
            // ClearProjectEntities, so the project that is currently loaded stays mounted.
            if (parseResult.TotalEntities == 0 && parseResult.Errors.Count > 0)
            {
                result.Success = false;
                result.Message = $"Failed to parse project '{projectName}'.";
                result.Errors = parseResult.Errors;
                return result;
            }

            // Tears down entities owned by the still-active previous project before mounting new
            // ones; when standalone, only the pending dependency queue is cleared. On a reload of
            // the same project this removes its own earlier entities first. The boolean result is
            // ignored here.
            ClearProjectEntities();

            // Collects parse errors and every per-entity failure below; they end up in
            // result.Warnings, not in result.Errors.
            var allErrors = new List<string>();
            if (parseResult.Errors.Count > 0)
                allErrors.AddRange(parseResult.Errors);

            var totalLoaded = 0;
            // Per-kind counters and the Thing report that BuildLoadedEntityManifestJson later
            // serializes under the "load" property.
            var loadReport = new ProjectLoadReport();

            // Step 2: Load in dependency order — models first, then actions, routes, panels
            if (parseResult.Models.Count > 0)
            {
                // Models already live that still have source text are captured before the
                // project's models are parsed, so the models file rewritten below keeps them.
                var existingModels = TalroTix.Models.ModelHandler.SnapshotModels()
                    .Where(m => !string.IsNullOrWhiteSpace(m.OriginalCode))
                    .Select(m => m.OriginalCode)
                    .ToList();
                var modelContents = parseResult.Models.Select(e => e.Content).ToList();
                // All project model cells are joined with a blank line between them and parsed as
                // one payload.
                TalroTix.Models.ModelHandler.ParseModels(string.Join(Environment.NewLine + Environment.NewLine, modelContents));
                totalLoaded += parseResult.Models.Count;
                // The report counts the project's model cells.
                loadReport.Entities.Models = parseResult.Models.Count;

                // The models config file gets the project models first and then the earlier ones;
                // project models A and B plus an existing model C give "A", blank line, "B", blank
                // line, "C".
                File.WriteAllText(StationRuntime.ConfigPathModels,
                    string.Join(Environment.NewLine + Environment.NewLine, modelContents.Concat(existingModels)));

                // Each named model cell becomes a "model" record pointing at its notebook file and
                // cell index.
                foreach (var entity in parseResult.Models)
                    RecordLoadedOwnership(projectName, projectPath, "model", entity);
            }

            if (parseResult.Actions.Count > 0)
            {
                // Project actions first, then the existing custom actions,
                // then persist actions.lot.
                var existingActions = TalroTix.Actions.ActionHandler.SnapshotActions()
                    .Where(a => !a.IsRouteEvent && !string.IsNullOrWhiteSpace(a.OriginalCode))
                    .Select(a => a.OriginalCode)
                    .ToList();
                var actionContents = parseResult.Actions.Select(e => e.Content).ToList();
                // Unlike models, project actions and the existing custom actions are parsed in a
                // single ParseActions call, project ones first.
                var allPayloads = string.Join(
                    Environment.NewLine + Environment.NewLine,
                    actionContents.Concat(existingActions));
                // The joined payload is handed to ParseActions once, so every action cell is
                // parsed in that one call.
                TalroTix.Actions.ActionHandler.ParseActions(allPayloads);
                // totalLoaded takes the handler's UserActionCount after parsing, not the number of
                // project action cells.
                totalLoaded += ActionHandler.UserActionCount;
                // Names of custom actions live after parsing; the report counts only project cells
                // whose name appears among them, comparing names case-sensitively.
                var loadedCustomActions = TalroTix.Actions.ActionHandler.SnapshotActions()
                    .Where(a => !a.IsRouteEvent && !string.IsNullOrWhiteSpace(a.Name))
                    .Select(a => a.Name)
                    .ToHashSet(StringComparer.Ordinal);
                loadReport.Entities.Actions = parseResult.Actions.Count(e => loadedCustomActions.Contains(e.Name));

                // The same combined payload becomes the actions config file, so the file matches
                // what was just parsed.
                File.WriteAllText(StationRuntime.ConfigPathActions, allPayloads);

                // Each named action cell becomes an "action" ownership record.
                foreach (var entity in parseResult.Actions)
                    RecordLoadedOwnership(projectName, projectPath, "action", entity);
            }

            // Routes are added one by one through reflection; only a successful add is counted and
            // gets an ownership record.
            foreach (var entity in parseResult.Routes)
            {
                // AddRoute receives the cell's raw LOT content; a failure message is kept as a
                // warning labelled Connector.
                var routeResult = InvokeHandler("TalroTix.Routes", "RouteHandler", "AddRoute", entity.Content);
                if (routeResult.Success)
                {
                    totalLoaded++;
                    loadReport.Entities.Routes++;
                    RecordLoadedOwnership(projectName, projectPath, "route", entity);
                }
                else
                    allErrors.Add($"Connector '{entity.Name}': {routeResult.Message}");
            }

            // The requesting user's permission is checked once, and only when the project has
            // agents; a denial skips every agent cell with a warning.
            var agentDenial = parseResult.Agents.Count > 0 ? AgentCreationDenial() : null;
            foreach (var entity in parseResult.Agents)
            {
                if (agentDenial != null)
                {
                    allErrors.Add($"⚠ [Agent] {entity.Name}: skipped — {agentDenial}.");
                    continue;
                }

                // Agents are added straight through RouteHandler, without reflection.
                var agentResult = RouteHandler.AddAgent(entity.Content);
                if (agentResult.Success)
                {
                    totalLoaded++;
                    loadReport.Entities.Agents++;
                    RecordLoadedOwnership(projectName, projectPath, "agent", entity);
                }
                else
                {
                    // FirstError prefers the first non-blank entry in Errors and falls back to
                    // Message.
                    allErrors.Add($"Agent '{entity.Name}': {FirstError(agentResult)}");
                }
            }
            
            // Rules: merge into the shared broker working set and persist once.
            if (parseResult.Rules.Count > 0)
            {
                // All rule cells are joined with blank lines into one payload; MergeProjectRules
                // returns error strings, which are added as warnings.
                var rulesPayload = string.Join(
                    Environment.NewLine + Environment.NewLine,
                    parseResult.Rules.Select(e => e.Content));
                var rulesErrors = PermissionRules.MergeProjectRules(rulesPayload);
                allErrors.AddRange(rulesErrors);
                // Adds every non-built-in compiled rule now live, so custom rules that were live
                // before the load are counted too.
                var liveCount = PermissionRules.CompiledScripts.Keys.Count(
                        n => !PermissionRules.IsBuiltInRule(n));
                totalLoaded += liveCount;

                foreach (var entity in parseResult.Rules)
                {
                    // Ownership goes only to named project rules that actually compiled and are
                    // not built-in, so a project cell can never claim a built-in rule.
                    if (string.IsNullOrWhiteSpace(entity.Name)
                        || !PermissionRules.CompiledScripts.ContainsKey(entity.Name)
                        || PermissionRules.IsBuiltInRule(entity.Name))
                        continue;
                    RecordLoadedOwnership(projectName, projectPath, "rule", entity);
                    loadReport.Entities.Rules++;
                }
            }
            // Runs even when the project has no rules; a failed write only adds a warning.
            if (!PermissionRules.PersistCurrentRules())
                allErrors.Add("Warning: failed to persist permission rules to rules.lot; rule changes may not survive a broker restart.");
            
            // Python scripts go through reflection like routes; failures become warnings and get
            // no ownership record.
            foreach (var entity in parseResult.PythonScripts)
            {
                var pyResult = InvokeHandler("TalroTix.Python", "PythonExecutor", "AddPython", entity.Content);
                if (pyResult.Success)
                {
                    totalLoaded++;
                    loadReport.Entities.Python++;
                    RecordLoadedOwnership(projectName, projectPath, "python", entity);
                }
                else
                    allErrors.Add($"Python '{entity.Name}': {pyResult.Message}");
            }

            // Themes are broker-wide.
            foreach (var entity in parseResult.Themes)
            {
                // Themes are added through ThemeHandler directly. A theme cell without a name is
                // still mounted and counted but gets no ownership record, so unload does not
                // remove it.
                var themeResult = ThemeHandler.AddTheme(entity.Content);
                if (themeResult.Success)
                {
                    totalLoaded++;
                    loadReport.Entities.Themes++;
                    if (!string.IsNullOrWhiteSpace(entity.Name))
                        RecordLoadedOwnership(projectName, projectPath, "theme", entity);
                }
                else
                {
                    allErrors.Add($"Theme '{entity.Name}': {themeResult.Message}");
                }
            }

            // Panels use the reflected VisusHandler.AddVisu; success adds a "panel" record.
            foreach (var entity in parseResult.Panels)
            {
                var panelResult = InvokeHandler("TalroTix.Visus", "VisusHandler", "AddVisu", entity.Content);
                if (panelResult.Success)
                {
                    totalLoaded++;
                    loadReport.Entities.Panels++;
                    RecordLoadedOwnership(projectName, projectPath, "panel", entity);
                }
                else
                    allErrors.Add($"Panel '{entity.Name}': {panelResult.Message}");
            }

            // Things load after every other kind; LoadProjectThings appends its failures to
            // allErrors and fills the Thing part of the report.
            LoadProjectThings(
                projectName,
                projectPath,
                parseResult,
                allErrors,
                loadReport.Things);
            // Only Things that materialized count; skipped or failed ones sit in
            // loadReport.Things.Failed.
            totalLoaded += loadReport.Things.Loaded.Count;

            // Step 3: Register event callbacks AFTER all entities are mounted
            ActionHandler.RegisterAllActionsToEvents();
            // The topic routing map is rebuilt and topics registered only after every handler
            // above has mounted its entities, so the routing covers the complete set.
            ScriptManager.RebuildTopicRoutingMap();
            ScriptManager.RegisterTopics();

            // Step 4: Process items that were waiting on dependencies loaded above.
            DependencyManager.ProcessPendingItems();

            // Step 5: Startup actions
            ActionHandler.RunStartupActionsIfBrokerReady();

            // Step 6: Set active project
            ActiveProject = projectName;
            // ActiveProject and ActiveProjectPath are set here, before
            // RebuildOwnershipProjections, which reads ActiveProject to fill the rule and theme
            // name sets.
            ActiveProjectPath = projectPath;
            RebuildOwnershipProjections();
            // Ownership and state-file write failures only add warnings; the load still reports
            // success.
            if (!PersistEntityOwnership())
                allErrors.Add("Warning: failed to persist entity ownership; project entities may not clear correctly after a broker restart.");
            // Writes {"project":name} so RestoreLastActiveProject can bring this project back
            // after a restart.
            if (!PersistActiveProjectState(projectName))
                allErrors.Add("Warning: failed to persist active project; the project may not re-activate after a broker restart.");
            // The git store is ensured after the state is persisted; the call returns quietly when
            // git is absent.
            EnsureProjectGitStore(projectName, projectPath);

            // Example: 12 loaded entities and 2 warnings give "Project 'demo' loaded: 12 entities
            // loaded successfully. 2 error(s) occurred."
            var summary = $"Project '{projectName}' loaded: {totalLoaded} entities loaded successfully.";
            if (allErrors.Count > 0)
            {
                result.Warnings = allErrors;
                summary += $" {allErrors.Count} error(s) occurred.";
            }

            result.Success = true;
            // Message is a compact JSON manifest with message, project, entities, counts and load
            // properties rather than plain text; RelabelLoadedManifestAsAdded parses it back after
            // a zip import with load.
            result.Message = BuildLoadedEntityManifestJson(projectName, summary, loadReport);
            // Publishing follows the manifest build: active project, project list, this project's
            // manifest, ownership map, then a station-information refresh.
            PublishProjectInfo(projectName);
            RefreshRetainedProjectsList();
            PublishProjectManifestTopic(projectName);
            PublishEntityOwnershipRetained();
            PublishEntitySnapshot();

            // Logging is fire-and-forget; the discarded task is not awaited.
            _ = Logger.LogEventAsync(
                Logger.Level.Information, Logger.Outcome.Success,
                "LoadProject", $"{result.Message}", "Project: {ProjectName}", projectName);
        }
        catch (Exception ex)
        {
            // Any exception turns the result into a failure that carries the exception message in
            // both Message and Errors.
            result.Success = false;
            result.Message = $"Error loading project '{projectName}': {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Unloads the currently active project. Clears active project data from memory.
    /// System-wide rules are preserved.
    /// </summary>
    public static CommandResult UnloadProject()
    {
        // Unloading never fails once a project is active; problems are reported as warnings
        // appended to the message.
        var result = new CommandResult();

        // Standalone broker: nothing to unload, reported as a failure.
        if (ActiveProject == null)
        {
            result.Success = false;
            result.Message = "No project is currently loaded.";
            return result;
        }

        // The name is kept in a local because ActiveProject is cleared next and the teardown and
        // publications below still need it.
        var projectName = ActiveProject;
        // Cleared before teardown, so the broker is standalone afterwards even when clearing
        // throws; RebuildOwnershipProjections inside the teardown then leaves both name sets
        // empty.
        ActiveProject = null;
        ActiveProjectPath = null;
        string cleanupWarning = null;
        // The state file is deleted first; if that fails, a warning is kept and the project may be
        // restored on the next start.
        if (!PersistActiveProjectState(null))
            cleanupWarning = "Warning: failed to clear persisted active project; the project may re-activate after a broker restart.";

        try
        {
            // The saved name is passed explicitly because ActiveProject is already null; false
            // means the rules file or the ownership file could not be written.
            if (!ClearProjectEntities(projectName))
            {
                var rulesWarning = "Warning: failed to persist permission rules after unload; rule changes may not survive a broker restart.";
                // Both warnings are joined with a single space when both occur.
                cleanupWarning = string.IsNullOrEmpty(cleanupWarning)
                    ? rulesWarning
                    : cleanupWarning + " " + rulesWarning;
            }
        }
        catch (Exception ex)
        {
            // An exception replaces any warning collected so far instead of appending to it.
            cleanupWarning = $"Warning: failed to clear project entities during unload: {ex.Message}";
            _ = Logger.LogEventAsync(
                Logger.Level.Error, Logger.Outcome.Fail, "UnloadProject",
                $"Failed to clear project entities during unload of '{projectName}': {ex.Message}",
                "Error: {ErrorMessage}", ex.Message);
        }

        // Retained topics are updated whether or not teardown succeeded.
        PublishActiveProjectRetained(null);
        RefreshRetainedProjectsList();
        // The manifest is republished because the unloaded project's folder is still on disk and
        // listed.
        PublishProjectManifestTopic(projectName);
        PublishEntityOwnershipRetained();

        // Warnings, when present, are both appended to Message and returned as a one-element
        // Warnings list.
        result.Success = true;
        result.Message = $"Project '{projectName}' unloaded. Broker is now in standalone mode.";
        if (cleanupWarning != null)
        {
            result.Message = result.Message + " " + cleanupWarning;
            result.Warnings = new List<string> { cleanupWarning };
        }
        return result;
    }

    /// <summary>
    /// Removes only rules tracked as loaded from the active project.
    /// </summary>
    public static CommandResult RemoveAllProjectRules()
    {
        var result = new CommandResult();

        try
        {
            // Names are captured and sorted before clearing, because ClearProjectLoadedRules
            // rebuilds ProjectLoadedRuleNames from the store and leaves it without the removed
            // rules.
            var projectRules = ProjectLoadedRuleNames
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // On failure the method returns before any retained rule topic is cleared or a count
            // is reported.
            if (!ClearProjectLoadedRules())
            {
                result.Success = false;
                result.Message = "Failed to persist permission rules after removing project rules.";
                return result;
            }

            // Each removed rule's retained topic is cleared with an empty payload.
            foreach (var ruleName in projectRules)
                RetractSysTopic($"$SYS/Calrorel/Rules/{ruleName}");

            result.Success = true;
            // Example: three captured rules give "Removed 3 project rule(s)."; an empty set gives
            // the no-rules message.
            result.Message = projectRules.Count == 0
                ? "No project-owned rules to remove."
                : $"Removed {projectRules.Count} project rule(s).";

            return result;
        }
        catch (Exception ex)
        {
            // Unexpected exceptions return a generic message, with the detail in Errors and in the
            // log.
            result.Success = false;
            result.Message = "An unexpected error occurred while removing project rules.";
            result.Errors.Add(ex.Message);
            _ = Logger.LogEventAsync(
                Logger.Level.Error, Logger.Outcome.Fail, "RemoveAllProjectRules",
                $"Failed to remove project-owned rules: {ex.Message}",
                "Error: {ErrorMessage}", ex.Message);
            return result;
        }
    }

    /// <summary>
    /// Forgets project ownership for a typed live entity when it is removed manually.
    /// This prevents a later project unload from trying to remove an entity already
    /// deleted through a normal live command path.
    /// </summary>
    public static void ForgetOwnedEntity(string type, string name)
    {
        // Blank type or name is ignored silently.
        if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(name))
            return;

        // The name is trimmed, but the type is passed to the store exactly as given, so lookups
        // depend on the caller's spelling of it.
        var normalizedName = name.Trim();
        // No record for this entity: nothing is persisted or published.
        if (!EntityOwnershipStore.TryGet(type, normalizedName, out var previous) || previous == null)
            return;

        // The previous entry is kept in a local so it can be put back if the file write fails.
        EntityOwnershipStore.Remove(type, normalizedName);
        if (!PersistEntityOwnership())
        {
            // Roll back the in-memory forget so state stays consistent with
            // what's actually persisted.
            EntityOwnershipStore.Set(type, normalizedName, previous);
            _ = Logger.LogEventAsync(
                Logger.Level.Warning, Logger.Outcome.Fail, "ForgetOwnedEntity",
                $"Failed to persist entity ownership after removing '{type}:{normalizedName}'.",
                "Entity: {EntityName}", normalizedName);
            // After a rollback the projections and the retained ownership topic are left
            // untouched.
            return;
        }

        // Only after a successful write are the name sets and the retained ownership topic
        // refreshed.
        RebuildOwnershipProjections();
        PublishEntityOwnershipRetained();
    }

    /// <summary>
    /// Backwards-compatible entry point for rule-specific removals.
    /// </summary>
    public static void ForgetProjectOwnedRule(string ruleName)
    {
        // Always uses the "rule" ownership type.
        ForgetOwnedEntity("rule", ruleName);
    }

    /// <summary>
    /// Imports a project from a git URL, a local directory, a zip file or a zip64: payload.
    /// </summary>
    public static CommandResult AddProject(string argument)
    {
        // Dispatches by source form: zip64: payload, existing .zip file, git URL, or local folder;
        // only the git and folder paths validate or derive the name here.
        var result = new CommandResult();
        // Null stays null and is rejected below together with blank text.
        argument = argument?.Trim();

        if (string.IsNullOrEmpty(argument))
        {
            result.Success = false;
            result.Message = "Usage: -addProject <git-url|local-path|path.zip|zip64:...> [branch|name|load|name load]";
            return result;
        }

        try
        {
            // Splits on the first space only, so "repo.git dev" gives source "repo.git" and tail
            // "dev". The tail is the branch for git, the name and load options for a zip file, and
            // is unused for a local folder.
            var parts = argument.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            var source = parts[0];
            var branch = parts.Length > 1 ? parts[1] : null;
            // zip64: is tested on the whole argument before the zip, git and folder checks, and
            // gets its own split because the base64 text may itself contain spaces.
            if (argument.StartsWith("zip64:", StringComparison.OrdinalIgnoreCase))
            {
                if (!TrySplitZip64PayloadAndTail(argument, out var zip64Payload, out var zip64Tail))
                {
                    result.Success = false;
                    result.Message = "Invalid zip64: argument.";
                    return result;
                }
                // No file path is passed; the payload and its trailing options go to the shared
                // zip importer.
                return AddProjectFromZipFileOrBase64(
                    null,
                    zip64Payload,
                    zip64Tail,
                    result);
            }
            // A local zip must exist and end in .zip, compared ignoring case; anything else falls
            // through to the git or folder logic.
            if (File.Exists(source) &&
                source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                return AddProjectFromZipFileOrBase64(source, null, branch, result);
            // Git detection is purely textual: a scheme separator, a case-sensitive ".git" suffix,
            // or an scp-style "git@" prefix.
            var isGit = source.Contains("://") ||
                        source.EndsWith(".git") ||
                        source.StartsWith("git@");

            // Derive project name from URL or path
            var projectName = isGit
                ? ExtractProjectNameFromUrl(source)
                : null;

            // The project name derived from the URL is validated before any folder or git work.
            if (isGit)
            {
                var nameError = null as string;
                // A derived name such as ".git-stores" or one with invalid characters ends the
                // import before cloning.
                if (!TryValidateProjectName(projectName, out nameError))
                {
                    result.Success = false;
                    result.Message = nameError;
                    return result;
                }
                var projectPath = Path.Combine(ProjectsRoot, projectName);
                // A clone never goes into an existing folder.
                if (Directory.Exists(projectPath))
                {
                    result.Success = false;
                    result.Message = $"Project '{projectName}' already exists. Remove it first or use a different name.";
                    return result;
                }
                // Git availability is checked only after the name and folder checks, so those
                // failures are reported first.
                if (!GitHelper.IsGitInstalled())
                {
                    result.Success = false;
                    result.Message = "Git is not installed. Install git to clone projects.";
                    return result;
                }
                // The context ties the work tree under ProjectsRoot to the project's git
                // directory, which the cleanup below also removes.
                var ctx = new ProjectGitContext(projectName, projectPath);
                // branch is the text after the first space, or null when there is none.
                var cloneResult = GitHelper.Clone(source, ctx, branch);
                if (!cloneResult.Success)
                {
                    // Remove what the failed clone left behind.
                    RemoveFailedClone(projectPath, ctx.GitDir);
                    // The clone error from GitHelper is passed through in the message.
                    result.Success = false;
                    result.Message = $"Git clone failed: {cloneResult.Error}";
                    return result;
                }
            }
            else
            {
                // Local directory path — copy into the projects store
                if (!Directory.Exists(source))
                {
                    // The source folder must exist; relative paths resolve against the process's
                    // current directory.
                    result.Success = false;
                    result.Message = $"Local path not found: {source}";
                    return result;
                }

                // Refuses a source equal to the projects root or one of its ancestors, because
                // copying it would copy the projects store into itself. With root /data/projects
                // and source /data, "/data/projects/" starts with "/data/", so it is refused;
                // /data/other is accepted. Comparison ignores case.
                var fullSource = Path.GetFullPath(source);
                var fullRoot = Path.GetFullPath(ProjectsRoot);
                if ((fullRoot + Path.DirectorySeparatorChar).StartsWith(fullSource + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fullSource, fullRoot, StringComparison.OrdinalIgnoreCase))
                {
                    result.Success = false;
                    result.Message = "Cannot import the broker data directory (or its parent) as a project — the source path contains the projects directory. Use a dedicated project folder outside the broker data root.";
                    return result;
                }

                // The project is named after the source folder's own last segment.
                projectName = new DirectoryInfo(source).Name;
                var projectPath = Path.Combine(ProjectsRoot, projectName);

                // An existing project of the same name is never overwritten from a folder import.
                if (Directory.Exists(projectPath))
                {
                    result.Success = false;
                    result.Message = $"Project '{projectName}' already exists. Remove it first.";
                    return result;
                }

                // The copy leaves out .git folders and files, then the new project gets its own
                // bare store with an initial commit.
                CopyDirectory(source, projectPath, excludeGit: true);
                EnsureProjectGitStore(projectName, projectPath);
            }

            // On success Message holds only the project name, not a sentence.
            result.Success = true;
            result.Message = projectName;
            RefreshRetainedProjectsList();
            PublishProjectManifestTopic(projectName);
        }
        catch (Exception ex)
        {
            // Exceptions from clone, copy or git setup become a failure with the message in
            // Errors.
            result.Success = false;
            result.Message = $"Error adding project: {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Parses the optional tail after zip64 base64: &lt;projectName&gt; [load].
    /// Also accepts: &lt;name&gt; load, or a single token "load" to auto-load the zip root folder name.
    /// </summary>
    private static void ParseZipTail(string tail, out string explicitName, out bool autoLoad)
    {
        // Defaults mean: no explicit name, do not load.
        explicitName = null;
        autoLoad = false;

        if (string.IsNullOrWhiteSpace(tail))
            return;

        // Surrounding spaces are ignored before matching.
        var t = tail.Trim();
        // A lone "load" keyword, in any case, loads the project under the name taken from the
        // archive.
        if (t.Equals("load", StringComparison.OrdinalIgnoreCase))
        {
            autoLoad = true;
            return;
        }
        // " load" is five characters, so t[..^5] drops it: "'My Proj' load" yields explicitName My
        // Proj with autoLoad set. A bare " load" that leaves nothing before it keeps explicitName
        // null.
        if (t.EndsWith(" load", StringComparison.OrdinalIgnoreCase))
        {
            autoLoad = true;
            var name = UnquoteProjectName(t[..^5].Trim());
            if (name.Length > 0)
                explicitName = name;
            return;
        }
        // A quoted 'load' unquotes to load and is still read as the load keyword, not as a name.
        var nameOnly = UnquoteProjectName(t);
        if (nameOnly.Equals("load", StringComparison.OrdinalIgnoreCase))
        {
            autoLoad = true;
            return;
        }
        // Anything else is a name without loading: "demo" sets explicitName to demo.
        explicitName = nameOnly;
    }

    private static string UnquoteProjectName(string name)
    {
        // Removes one matching pair of double or single quotes and trims inside them; mismatched
        // quotes are left in place, so "'a\"" stays unchanged.
        if (name.Length >= 2 && (name[0] == '"' && name[^1] == '"' || name[0] == '\'' && name[^1] == '\''))
            return name[1..^1].Trim();
        return name;
    }

    /// <summary>
    /// Unlike TryValidateProjectName, invalid characters are replaced rather than refused, so a
    /// name from an archive or explicit tail becomes usable.
    /// </summary>
    private static bool TrySanitizeProjectFolderName(string name, out string sanitized, out string error)
    {
        sanitized = null;
        error = null;
        // Each invalid file-name character becomes an underscore: "a/b" becomes "a_b" on every
        // platform, since '/' is invalid in file names everywhere.
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');
        name = name.Trim();
        // Empty, "." or ".." after trimming would point at the projects root or its parent, so
        // they are refused.
        if (name.Length == 0 || name == "." || name == "..")
        {
            error = "Invalid project name.";
            return false;
        }

        // The git-store folder name is refused even after sanitizing.
        if (IsReservedProjectDirectory(name))
        {
            error = $"'{GitStoresDirectoryName}' is a reserved name.";
            return false;
        }

        sanitized = name;
        return true;
    }

    /// <summary>
    /// Succeeds only when every non-empty entry lies under one top-level segment; a loose file at
    /// the root ends the search at once.
    /// </summary>
    private static bool TryGetSingleRootFolder(System.IO.Compression.ZipArchive archive, out string rootName)
    {
        rootName = null;
        string first = null;
        foreach (var entry in archive.Entries)
        {
            // Directory rows may sit at the root; only file rows there break the single-root rule.
            var isDir = IsZipDirectoryEntry(entry);
            // Backslashes count as separators and trailing slashes are dropped, so "Proj\a.lot"
            // and "proj/" both produce a first segment.
            var n = entry.FullName.Replace('\\', '/').TrimEnd('/');
            if (string.IsNullOrEmpty(n))
                continue;
            var slash = n.IndexOf('/');
            // A loose file at the archive root means there is no single root folder.
            if (slash < 0 && !isDir)
                return false;
            // Compared case-insensitively: "Dir/..." and "dir/..." alias on case-insensitive file systems.
            var seg = slash < 0 ? n : n.Substring(0, slash);
            // The first segment seen becomes the candidate; any later different segment, ignoring
            // case, means several roots.
            if (first == null)
                first = seg;
            else if (!first.Equals(seg, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        // An archive with no usable entries has no root folder.
        if (string.IsNullOrEmpty(first))
            return false;
        rootName = first;
        return true;
    }

    /// <summary>
    /// A directory row has an empty Name, since nothing follows its last slash, and a non-empty
    /// FullName such as "section/".
    /// </summary>
    private static bool IsZipDirectoryEntry(System.IO.Compression.ZipArchiveEntry entry)
    {
        // Folder rows in tree exports are often "section/" with empty Name — FullName still ends with '/'.
        return string.IsNullOrEmpty(entry.Name) && entry.FullName.Length > 0;
    }

    /// <summary>
    /// Resolution order: an explicit name, then the single root folder's name, then the zip file's
    /// stem, then a UTC timestamp name.
    /// </summary>
    private static bool TryResolveZipProjectName(
        System.IO.Compression.ZipArchive archive,
        string explicitName,
        string zipPathForStem,
        out string projectName,
        out string stripPrefix,
        out string error)
    {
        stripPrefix = null;
        error = null;
        projectName = null;
        // Strip the outer wrapper only when it is just the archive's top
        // segment — explicit names replace that segment, never stack on top.
        var singleRoot = TryGetSingleRootFolder(archive, out var dirName);
        // An explicit name still strips a single root folder, so "proj/a.lotnb" imported as demo
        // lands in demo/a.lotnb rather than demo/proj/a.lotnb.
        if (!string.IsNullOrWhiteSpace(explicitName))
        {
            if (!TrySanitizeProjectFolderName(explicitName.Trim(), out projectName, out error))
                return false;
            stripPrefix = singleRoot ? dirName : null;
            return true;
        }

        // Without an explicit name the root folder supplies the name and is stripped from every
        // entry.
        if (singleRoot)
        {
            if (!TrySanitizeProjectFolderName(dirName, out projectName, out error))
                return false;
            // The unsanitized folder name is the strip prefix, because entries carry the name as
            // written in the archive.
            stripPrefix = dirName;
            return true;
        }

        // Several top-level entries: the zip file's own stem is used and nothing is stripped.
        var stem = Path.GetFileNameWithoutExtension(zipPathForStem);
        // Temporary files written for zip64: imports start with "cf-addproj-", so their random
        // stem is replaced with "import-" plus a yyyyMMddHHmmss UTC timestamp.
        if (string.IsNullOrEmpty(stem) || stem.StartsWith("cf-addproj-", StringComparison.Ordinal))
            stem = "import-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        if (!TrySanitizeProjectFolderName(stem, out projectName, out error))
            return false;
        // Entries keep their full paths below the project folder.
        stripPrefix = null;
        return true;
    }

    /// <summary>
    /// Extracts entries with optional stripping of a common top directory (tree export .zip),
    /// enforces path containment, and caps expanded size (zip-bomb mitigation).
    /// </summary>
    private static void ExtractZipArchiveSafely(
        System.IO.Compression.ZipArchive archive,
        string destDir,
        string stripPrefix)
    {
        // A trailing separator is added so the StartsWith containment check below rejects a
        // sibling folder such as ".../demo2" whose name merely begins with "demo".
        var destPath = Path.GetFullPath(destDir);
        if (!destPath.EndsWith(Path.DirectorySeparatorChar))
            destPath += Path.DirectorySeparatorChar;

        long totalUncompressed = 0;
        int entryCount = 0;
        // The prefix ends with exactly one slash: "proj" and "proj/" both become "proj/".
        var prefix = stripPrefix != null ? stripPrefix.TrimEnd('/') + "/" : null;
        foreach (var entry in archive.Entries)
        {
            // Directory rows count toward the entry limit as well as files.
            entryCount++;
            if (entryCount > MaxZipEntries)
                throw new InvalidOperationException($"Zip contains too many entries (max {MaxZipEntries}).");

            var isDir = IsZipDirectoryEntry(entry);
            // Backslashes are normalized and trailing slashes dropped before any prefix or path
            // checks.
            var rel = entry.FullName.Replace('\\', '/').TrimEnd('/');
            if (prefix != null)
            {
                // When stripping, the root folder's own row and every entry outside the prefix are
                // skipped; the comparison ignores case, matching TryGetSingleRootFolder.
                if ((isDir && rel.Equals(prefix.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                    || !rel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                // "proj/src/a.lotnb" becomes "src/a.lotnb".
                rel = rel.Substring(prefix.Length);
            }

            // An entry reduced to nothing has nothing to write.
            if (string.IsNullOrEmpty(rel))
                continue;
            // Any ".." substring is refused, which also refuses harmless names such as "a..b".
            if (rel.Contains("..", StringComparison.Ordinal))
                throw new InvalidOperationException("Zip entry path is not allowed.");
            // Forward slashes become the platform separator before the path is resolved.
            rel = rel.Replace('/', Path.DirectorySeparatorChar);
            // A rooted entry name makes Path.Combine return that path unchanged, and the
            // containment check next refuses it; case sensitivity of the check comes from
            // PathInternal.
            var outPath = Path.GetFullPath(Path.Combine(destPath.TrimEnd(Path.DirectorySeparatorChar), rel));
            if (!outPath.StartsWith(destPath, PathInternal.PathComparison))
                throw new InvalidOperationException("Zip entry escapes destination directory.");

            // Directory rows only create folders; file rows below create their parent folders
            // themselves.
            if (isDir)
            {
                var segParts = rel.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
                // No .git/ directories in a project folder — they would shadow the bare store.
                if (segParts.Any(seg => seg.Equals(".git", StringComparison.OrdinalIgnoreCase)))
                    continue;
                Directory.CreateDirectory(outPath);
            }
            else
            {
                // The declared uncompressed length is added before the file is written, so the cap
                // triggers before the entry that would exceed it: with a 256 MiB cap, files of 200
                // MiB and then 100 MiB stop on the second.
                totalUncompressed += entry.Length;
                if (totalUncompressed > MaxZipUncompressedBytes)
                    throw new InvalidOperationException($"Uncompressed zip data exceeds {MaxZipUncompressedBytes / (1024 * 1024)} MB.");
                // Parent folders are created for each file because archives need not contain
                // directory rows.
                var parent = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrEmpty(parent))
                    Directory.CreateDirectory(parent);
                // overwrite lets a later entry replace an earlier file at the same path, including
                // one that differs only in case on Windows.
                entry.ExtractToFile(outPath, overwrite: true);
            }
        }
    }

    /// <summary>
    /// The command may carry trailing arguments after the base64. Peel them only when the
    /// prefix still decodes to a complete ZIP (PK header + end-of-central-directory);
    /// otherwise the whole text is kept as payload.
    /// </summary>
    private static bool TrySplitZip64PayloadAndTail(string fullArgument, out string base64Payload, out string tail)
    {
        // Defaults for the failure returns below.
        base64Payload = "";
        tail = null;
        if (!fullArgument.StartsWith("zip64:", StringComparison.OrdinalIgnoreCase))
            return false;
        // Any whitespace right after the prefix is skipped.
        var afterZip64 = fullArgument.Substring("zip64:".Length).TrimStart();
        if (afterZip64.Length == 0)
            return false;

        // A null separator array splits on any whitespace, and empty tokens are dropped.
        var tokens = afterZip64.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        // Tries ever longer prefixes: the first token, then the first two joined by a space, and
        // so on; the first that decodes to a complete archive wins. For "<base64> demo load" with
        // a complete archive in the first token, the payload is that token and the tail is "demo
        // load".
        for (var k = 1; k <= tokens.Length; k++)
        {
            var candidate = string.Join(" ", tokens.Take(k));
            if (!TryDecodeZip64Base64(candidate, out var raw, out _))
                continue;
            // 0x50 0x4B is the "PK" signature that every ZIP file begins with.
            if (raw.Length < 4 || raw[0] != 0x50 || raw[1] != 0x4B)
                continue;
            if (!ZipBytesHaveEndOfCentralDirectory(raw))
                continue;
            base64Payload = candidate;
            // No tail remains when every token was needed for the archive.
            tail = k < tokens.Length ? string.Join(" ", tokens.Skip(k)) : null;
            return true;
        }

        // No complete archive on any whitespace prefix: keep the whole text as payload
        // so decoding reports the failure.
        base64Payload = afterZip64;
        tail = null;
        return true;
    }

    /// <summary>
    /// Decodes standard base64 first and falls back to the URL-safe alphabet; error holds a
    /// user-facing explanation on failure.
    /// </summary>
    private static bool TryDecodeZip64Base64(string zipBase64, out byte[] raw, out string error)
    {
        raw = Array.Empty<byte>();
        error = null;
        if (string.IsNullOrEmpty(zipBase64))
        {
            error = "zip64: payload is empty.";
            return false;
        }

        // Whitespace anywhere is removed first, so a payload split by spaces or line breaks
        // decodes as one.
        var sb = new System.Text.StringBuilder(zipBase64.Length);
        foreach (var c in zipBase64)
        {
            if (!char.IsWhiteSpace(c))
                sb.Append(c);
        }

        var compact = sb.ToString();
        try
        {
            raw = Convert.FromBase64String(compact);
            return true;
        }
        catch (FormatException)
        {
            try
            {
                // Fallback: maps the URL-safe characters back to the standard alphabet and
                // restores padding from the length mod 4. Ten characters (mod 2) get "==", eleven
                // (mod 3) get "=", and nine (mod 1) can never be valid base64, so that case is
                // reported as truncated.
                var b = compact.Replace('-', '+').Replace('_', '/');
                int mod = b.Length % 4;
                if (mod == 2)
                    b += "==";
                else if (mod == 3)
                    b += "=";
                else if (mod == 1)
                {
                    error =
                        "Invalid base64 data after zip64:. Length suggests a truncated payload — MQTT commands split on spaces; ensure the entire base64 is one token or precedes ' -requestId ' / ' -requestUser '.";
                    return false;
                }

                // A second FormatException ends in the generic explanation below.
                raw = Convert.FromBase64String(b);
                return true;
            }
            catch (FormatException)
            {
                error =
                    "Invalid base64 data after zip64:. Common causes: (1) spaces or line breaks inside the string — remove them or rely on the broker to rejoin segments before ' -requestId ' / ' -requestUser '; (2) '+' turned into spaces by URL decoding — use raw base64 or %2B for '+'; (3) truncated publish (exceeds MQTT max packet).";
                return false;
            }
        }
    }

    /// <summary>
    /// ZIP has no end-of-central-directory record unless the byte stream was fully written.
    /// Truncated MQTT publishes arrive as incomplete archives that break ZipArchive.Open.
    /// </summary>
    private static bool ZipBytesHaveEndOfCentralDirectory(ReadOnlySpan<byte> zipBytes)
    {
        // 22 bytes is the size of an end-of-central-directory record with an empty comment.
        if (zipBytes.Length < 22)
            return false;
        // PKZIP EOCD 0x06054B50, optional zip comment (≤ 64 KiB).
        const int maxCommentTail = 65557; // 22 + 65535 comment bytes
        // Only the last 65,557 bytes can hold the record, since the comment after it is at most
        // 65,535 bytes. The scan runs backward from the latest possible start: for 100,000 bytes,
        // p goes from 99,978 down to 34,443.
        int scanFrom = Math.Max(0, zipBytes.Length - maxCommentTail);
        for (int p = zipBytes.Length - 22; p >= scanFrom; p--)
        {
            // The signature 0x06054B50 is stored little-endian, so its bytes appear as 50 4B 05
            // 06.
            if (zipBytes[p] == 0x50 && zipBytes[p + 1] == 0x4B &&
                zipBytes[p + 2] == 0x05 && zipBytes[p + 3] == 0x06)
                return true;
        }

        // No signature in range means the archive was cut off or is not a ZIP.
        return false;
    }

    /// <summary>
    /// Shared import for zip files and decoded zip64: payloads: decode to a temp file, pick a name,
    /// extract or update, ensure the git store, and optionally load.
    /// </summary>
    private static CommandResult AddProjectFromZipFileOrBase64(
        string zipPath,
        string zipBase64,
        string tail,
        CommandResult result)
    {
        // Parsed first; for a zip file path the tail is the text after the first space of the
        // command.
        ParseZipTail(tail, out var explicitName, out var autoLoad);

        // Set only when this call writes a temp file, so the finally block deletes only what this
        // call created.
        string tempZipPath = null;
        try
        {
            if (!string.IsNullOrEmpty(zipBase64))
            {
                // Decoding failures return the specific explanation from TryDecodeZip64Base64.
                if (!TryDecodeZip64Base64(zipBase64, out var raw, out string b64Error))
                {
                    result.Success = false;
                    result.Message = b64Error ?? "Invalid base64 data after zip64:.";
                    return result;
                }

                // The decoded bytes must start with the ZIP signature.
                if (raw.Length < 4 || raw[0] != 0x50 || raw[1] != 0x4B)
                {
                    result.Success = false;
                    result.Message = "zip64: payload does not look like a ZIP file (expected PK header).";
                    return result;
                }

                // The end-of-central-directory record must be present before anything is written
                // to disk.
                if (!ZipBytesHaveEndOfCentralDirectory(raw))
                {
                    result.Success = false;
                    result.Message =
                        $"zip64: decoded {raw.Length:N0} bytes, but the ZIP is incomplete (missing end-of-central-directory). " +
                        "This almost always means the MQTT message was truncated: increase the broker and client **maximum packet size** (e.g. Mosquitto `message_size_limit`, MQTTnet limits), or import using a **file path** on the broker host (`-addProject C:\\\\path\\\\to\\\\project.zip`) instead of zip64.";
                    return result;
                }

                // A random 32-hex-digit GUID keeps concurrent imports from sharing a temp file,
                // and the "cf-addproj-" prefix makes TryResolveZipProjectName refuse this stem as
                // a project name.
                tempZipPath = Path.Combine(Path.GetTempPath(), "cf-addproj-" + Guid.NewGuid().ToString("N") + ".zip");
                File.WriteAllBytes(tempZipPath, raw);
                zipPath = tempZipPath;
            }

            // For a file path this check repeats the existence test made in AddProject.
            if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath))
            {
                result.Success = false;
                result.Message = "Zip file not found.";
                return result;
            }

            string projectName;
            string projectPath;
            bool updateExisting;
            string stripPrefix;

            try
            {
                // The archive stays open across naming and extraction; it is closed before the git
                // store and load steps.
                using (var archive = System.IO.Compression.ZipFile.OpenRead(zipPath))
                {
                    // Name resolution may also yield the root folder to strip from every entry.
                    if (!TryResolveZipProjectName(archive, explicitName, zipPath, out projectName, out stripPrefix, out var nameErr))
                    {
                        result.Success = false;
                        result.Message = nameErr ?? "Could not determine project name from zip.";
                        return result;
                    }
                    // Overwriting an existing project is allowed only with an explicit name. Tail
                    // "demo" with projects/demo present updates it; an archive whose root folder
                    // demo already exists, given without a name, is refused.
                    projectPath = Path.Combine(ProjectsRoot, projectName);
                    updateExisting = Directory.Exists(projectPath) &&
                                     !string.IsNullOrWhiteSpace(explicitName);
                    if (Directory.Exists(projectPath) && !updateExisting)
                    {
                        result.Success = false;
                        result.Message = $"Project '{projectName}' already exists. Remove it first or use a different name.";
                        return result;
                    }
                    // A new project folder is created before extraction so the cleanup below can
                    // delete it on failure.
                    if (!updateExisting)
                        Directory.CreateDirectory(projectPath);
                    try
                    {
                        if (updateExisting)
                        {
                            // Extract the fresh copy outside the live project
                            // tree, then swap it into place (clear + copy) so a
                            // failed extract never leaves a half-cleared project.
                            var stagingRoot = Path.Combine(Path.GetTempPath(), "cf-proj-update-" + Guid.NewGuid().ToString("N"));
                            // The staging folder gets a random name under the temp directory.
                            Directory.CreateDirectory(stagingRoot);
                            try
                            {
                                // Extraction into staging runs first, so a refused or failing
                                // archive stops before the live project is touched.
                                ExtractZipArchiveSafely(archive, stagingRoot, stripPrefix);
                                // ClearProjectWorkTree keeps any .git folder in the live tree, and
                                // the copy below skips .git, so git data in the project folder
                                // survives the update.
                                ClearProjectWorkTree(projectPath);
                                // The staged files are copied over the cleared tree, overwriting
                                // any remaining file with the same name.
                                CopyDirectory(stagingRoot, projectPath, excludeGit: true);
                            }
                            finally
                            {
                                // Staging is deleted whether the swap succeeded or not; a failure
                                // to delete it is ignored.
                                try { Directory.Delete(stagingRoot, true); } catch { }
                            }
                        }
                        else
                        {
                            // Path containment + optional root folder strip; oversized archives refused early.
                            ExtractZipArchiveSafely(archive, projectPath, stripPrefix);
                        }
                    }
                    catch
                    {
                        // Only a folder this call created is deleted on failure; the exception is
                        // then rethrown to the handlers below.
                        if (!updateExisting)
                            try { Directory.Delete(projectPath, true); } catch { }
                        throw;
                    }
                }
            }
            catch (InvalidDataException ide) when (
                ide.Message.Contains("Central Directory", StringComparison.OrdinalIgnoreCase)
                || ide.Message.Contains("End of Central Directory", StringComparison.OrdinalIgnoreCase))
            {
                // Damaged archives whose message mentions the central directory get a hint about
                // cut-off transfers; other exceptions reach the general catch.
                result.Success = false;
                result.Message = "The ZIP file is damaged or was cut off (incomplete download / MQTT payload too large for broker or client). Increase max MQTT packet size on broker and client, or use `-addProject <path-to-zip-on-server>`. Detail: " + ide.Message;
                return result;
            }

            // No inline .git/ inside the zip — ensure a bare store exists for git ops.
            EnsureProjectGitStore(projectName, projectPath);

            // With load, the result wraps LoadProject's manifest; LoadProject already republishes
            // the list and this manifest, so they are not published again here.
            if (autoLoad)
            {
                // Loading goes through LoadProject, so the name is validated once more and
                // ActiveProject changes on success.
                var loadResult = LoadProject(projectName);
                if (!loadResult.Success)
                {
                    // A failed load leaves the extracted project on disk and reports the load's
                    // message and errors.
                    result.Success = false;
                    result.Message = $"Project '{projectName}' was extracted but loading failed: {loadResult.Message}";
                    if (loadResult.Errors != null)
                        result.Errors.AddRange(loadResult.Errors);
                    return result;
                }

                result.Success = true;
                // The manifest is rebuilt with an "added and loaded" message while keeping the
                // load report.
                result.Message = RelabelLoadedManifestAsAdded(loadResult.Message, projectName);
                // Warnings from the load are passed through unchanged.
                result.Warnings = loadResult.Warnings;
                return result;
            }

            // Without load, Message holds only the project name, as in AddProject.
            result.Success = true;
            result.Message = projectName;
            RefreshRetainedProjectsList();
            PublishProjectManifestTopic(projectName);
            return result;
        }
        catch (Exception ex)
        {
            // Any other exception, including a limit exceeded during extraction, becomes a failure
            // with the message in Errors.
            result.Success = false;
            result.Message = "Error adding project from zip: " + ex.Message;
            result.Errors.Add(ex.Message);
            return result;
        }
        finally
        {
            // The finally block runs on every return above, including early failures, and never
            // throws.
            if (tempZipPath != null)
            {
                try
                {
                    if (File.Exists(tempZipPath))
                        File.Delete(tempZipPath);
                }
                catch
                {
                    // best effort
                }
            }
        }
    }

    /// <summary>
    /// Removes a project and all its files from disk. Unloads it first if currently active.
    /// </summary>
    public static CommandResult RemoveProject(string projectName)
    {
        // Deletes the work tree, the bare store, the project's retained topics and its ownership
        // records; an active project is unloaded first.
        var result = new CommandResult();

        // Null and blank names are rejected after trimming.
        projectName = projectName?.Trim();
        if (string.IsNullOrEmpty(projectName))
        {
            result.Success = false;
            result.Message = "Project name is required.";
            return result;
        }

        // Validation keeps separators and invalid characters out of the Directory.Delete target.
        if (!TryValidateProjectName(projectName, out var removeNameError))
        {
            result.Success = false;
            result.Message = removeNameError;
            return result;
        }

        try
        {
            // Only folders directly under ProjectsRoot can be removed.
            var projectPath = Path.Combine(ProjectsRoot, projectName);
            if (!Directory.Exists(projectPath))
            {
                result.Success = false;
                result.Message = $"Project '{projectName}' not found.";
                return result;
            }

            // The active project is unloaded first, matched ignoring case, so its live entities
            // are torn down while the ownership records still exist; UnloadProject's own warnings
            // are not passed on.
            if (string.Equals(ActiveProject, projectName, StringComparison.OrdinalIgnoreCase))
                UnloadProject();

            // The work tree is deleted recursively, followed by the bare store under the reserved
            // folder.
            Directory.Delete(projectPath, true);
            var gitStore = GetGitStorePath(projectName);
            if (Directory.Exists(gitStore))
                Directory.Delete(gitStore, true);

            // Remove this project's bookkeeping only — other projects keep their records.
            ClearRetainedProjectTopic($"$SYS/Calrorel/Projects/{projectName}/status");
            // Empty retained payloads clear the project's status and manifest topics.
            ClearRetainedProjectTopic($"$SYS/Calrorel/Projects/{projectName}/manifest");
            // Only this project's ownership records are dropped; other projects keep theirs.
            EntityOwnershipStore.RemoveProject(projectName);
            PersistEntityOwnership();
            PublishEntityOwnershipRetained();

            // On success Message holds only the project name.
            result.Success = true;
            result.Message = projectName;
            RefreshRetainedProjectsList();
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error removing project: {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Duplicates an existing project under a new name.
    /// </summary>
    public static CommandResult DuplicateProject(string argument)
    {
        // Copies a project folder under a new name and gives the copy its own fresh git store.
        var result = new CommandResult();
        argument = argument?.Trim();

        if (string.IsNullOrEmpty(argument))
        {
            result.Success = false;
            result.Message = "Usage: -duplicateProject <source-name> <new-name>";
            return result;
        }

        try
        {
            // Splits on the first space only: "Demo Demo Copy" gives source Demo and target "Demo
            // Copy", so only the target may contain spaces.
            var parts = argument.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                result.Success = false;
                result.Message = "Usage: -duplicateProject <source-name> <new-name>";
                return result;
            }

            var sourceName = parts[0];
            var targetName = parts[1];

            // Both names are checked with the same rules as every other project command.
            if (!TryValidateProjectName(sourceName, out var sourceNameError))
            {
                result.Success = false;
                result.Message = sourceNameError;
                return result;
            }

            if (!TryValidateProjectName(targetName, out var targetNameError))
            {
                result.Success = false;
                result.Message = targetNameError;
                return result;
            }

            var sourcePath = Path.Combine(ProjectsRoot, sourceName);
            var targetPath = Path.Combine(ProjectsRoot, targetName);

            // The source must exist and the target must not, so nothing is ever overwritten.
            if (!Directory.Exists(sourcePath))
            {
                result.Success = false;
                result.Message = $"Source project '{sourceName}' not found.";
                return result;
            }

            if (Directory.Exists(targetPath))
            {
                result.Success = false;
                result.Message = $"Project '{targetName}' already exists.";
                return result;
            }

            // The copy excludes .git; unless a store already exists under the target name,
            // EnsureProjectGitStore then creates one with an initial commit, so the duplicate does
            // not carry the source's history.
            CopyDirectory(sourcePath, targetPath, excludeGit: true);
            EnsureProjectGitStore(targetName, targetPath);

            // The list and the new project's manifest are republished after the copy.
            result.Success = true;
            result.Message = $"Duplicated '{sourceName}' as '{targetName}'.";
            RefreshRetainedProjectsList();
            PublishProjectManifestTopic(targetName);
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error duplicating project: {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Lists all available projects with git info (active project, repo status, current branch).
    /// Publishes projects list to a retained MQTT topic and returns a JSON string in Message.
    /// </summary>
    public static CommandResult ListProjects()
    {
        var result = new CommandResult();

        try
        {
            // The same JSON is both published and returned in Message.
            var json = BuildProjectsListJson();

            // A failed publish is ignored and the listing is still returned.
            try { PublishRetainedProjectTopic(ProjectsListTopic, json); } catch { }

            result.Success = true;
            result.Message = json;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error listing projects: {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>Serializes the current projects root listing (retained topic + explicit list command).</summary>
    private static string BuildProjectsListJson()
    {
        // A missing root yields an empty JSON array.
        if (!Directory.Exists(ProjectsRoot))
            return "[]";

        var projectDirs = Directory.GetDirectories(ProjectsRoot);
        var list = new List<object>();

        foreach (var dir in projectDirs)
        {
            var dirName = new DirectoryInfo(dir).Name;
            // The bare git-store folder lives under ProjectsRoot but is never listed as a project.
            if (IsReservedProjectDirectory(dirName))
                continue;

            // Git is consulted only for projects that have a bare store.
            var hasGit = GitHelper.HasProjectGitStore(dirName);
            string currentBranch = null;
            var isActive = string.Equals(ActiveProject, dirName, StringComparison.OrdinalIgnoreCase);

            if (hasGit)
            {
                var ctx = new ProjectGitContext(dirName, dir);
                var branchResult = GitHelper.GetCurrentBranch(ctx);
                // A branch lookup failure leaves currentBranch null, shown as "N/A".
                if (branchResult.Success)
                    currentBranch = branchResult.Output.Trim();
            }

            // Counts notebook files as found by LotnbParser inside the project folder.
            var lotnbCount = LotnbParser.FindLotnbFiles(dir).Length;

            // Each entry has name, active, gitStore, currentBranch and notebookFiles; active
            // compares ignoring case.
            list.Add(new
            {
                name = dirName,
                active = isActive,
                gitStore = hasGit,
                currentBranch = currentBranch ?? "N/A",
                notebookFiles = lotnbCount
            });
        }

        // The list is indented JSON, unlike the compact manifests.
        return JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Rebuilds the list from disk and republishes it; any failure is swallowed.
    /// </summary>
    private static void RefreshRetainedProjectsList()
    {
        try
        {
            PublishRetainedProjectTopic(ProjectsListTopic, BuildProjectsListJson());
        }
        catch
        {
            // Best-effort retain sync.
        }
    }

    /// <summary>
    /// Every retained publish goes out at QoS 0 with the retain flag.
    /// </summary>
    private static void PublishRetainedProjectTopic(string topic, string payload)
    {
        StationRuntime.SendPublishOfTopic(
            topic,
            payload,
            InternalMqttClientId,
            0,
            retain: true);
    }

    /// <summary>
    /// An empty retained payload makes the broker drop the retained message stored for that topic.
    /// </summary>
    private static void ClearRetainedProjectTopic(string topic)
    {
        PublishRetainedProjectTopic(topic, string.Empty);
    }

    /// <summary>
    /// Null or empty gives {"status":"unloaded"}; a name gives {"active":name,"status":"loaded"}.
    /// </summary>
    private static void PublishActiveProjectRetained(string projectName)
    {
        try
        {
            if (string.IsNullOrEmpty(projectName))
            {
                var json = JsonSerializer.Serialize(new { status = "unloaded" });
                PublishRetainedProjectTopic(ProjectsActiveTopic, json);
            }
            else
            {
                var json = JsonSerializer.Serialize(new { active = projectName, status = "loaded" });
                PublishRetainedProjectTopic(ProjectsActiveTopic, json);
            }
        }
        catch
        {
            // Best-effort retain sync.
        }
    }

    /// <summary>
    /// Does nothing for a blank name or a missing folder, and swallows build or publish failures.
    /// </summary>
    private static void PublishProjectManifestTopic(string projectName)
    {
        if (string.IsNullOrWhiteSpace(projectName) || !Directory.Exists(ProjectsRoot))
            return;

        var projectPath = Path.Combine(ProjectsRoot, projectName);
        if (!Directory.Exists(projectPath))
            return;

        try
        {
            var manifest = BuildProjectManifestJson(projectName, projectPath);
            PublishRetainedProjectTopic($"$SYS/Calrorel/Projects/{projectName}/manifest", manifest);
        }
        catch
        {
            // Best-effort retain sync.
        }
    }

    /// <summary>
    /// Publishes one manifest per project folder, skipping the git-store folder; used by
    /// PublishRetainedState at startup.
    /// </summary>
    private static void PublishAllProjectManifests()
    {
        if (!Directory.Exists(ProjectsRoot))
            return;

        foreach (var dir in Directory.GetDirectories(ProjectsRoot))
        {
            var dirName = new DirectoryInfo(dir).Name;
            if (IsReservedProjectDirectory(dirName))
                continue;

            PublishProjectManifestTopic(dirName);
        }
    }

    /// <summary>
    /// The payload comes from ThingOwnershipPublication.Current(); failures are swallowed.
    /// </summary>
    private static void PublishEntityOwnershipRetained()
    {
        try
        {
            PublishRetainedProjectTopic(
                EntitiesOwnershipTopic,
                TalroTix.Things.ThingOwnershipPublication.Current());
        }
        catch
        {
            // Best-effort retain sync.
        }
    }

    /// <summary>
    /// Commit information is read first; the manifest timestamp is taken in UTC at call time.
    /// </summary>
    private static string BuildProjectManifestJson(string projectName, string projectPath)
    {
        var commitInfo = GetCommitInfo(projectName, projectPath);
        return ProjectManifestBuilder.Build(projectName, projectPath, commitInfo, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Without a store: empty head, branch "N/A" and zero dirty files.
    /// </summary>
    private static ProjectCommitInfo GetCommitInfo(string projectName, string projectPath)
    {
        var hasGit = GitHelper.HasProjectGitStore(projectName);
        if (!hasGit)
        {
            return new ProjectCommitInfo
            {
                Head = "",
                DirtyFiles = 0,
                Branch = "N/A"
            };
        }

        // Branch, status and head are each queried separately.
        var ctx = new ProjectGitContext(projectName, projectPath);
        var branchResult = GitHelper.GetCurrentBranch(ctx);
        var statusResult = GitHelper.Status(ctx);
        var headResult = GitHelper.GetHeadCommit(ctx);

        // Each git call falls back on its own: a failed status still lets head and branch be
        // filled.
        return new ProjectCommitInfo
        {
            Head = headResult?.Success == true ? headResult.Output.Trim() : "",
            DirtyFiles = CountDirtyFiles(statusResult),
            Branch = branchResult?.Success == true ? branchResult.Output.Trim() : "N/A"
        };
    }

    /// <summary>
    /// Counts non-empty lines of the status output; CRLF endings leave empty pieces that are
    /// dropped, so "x\r\ny" counts 2.
    /// </summary>
    private static int CountDirtyFiles(GitResult statusResult)
    {
        // A failed or empty status counts as zero dirty files.
        if (statusResult?.Success != true || string.IsNullOrWhiteSpace(statusResult.Output))
            return 0;

        return statusResult.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
    }

    /// <summary>
    /// Exports the given project (or the active one by default) as a zip file,
    /// base64-encodes it, and publishes it on the project's download topic.
    /// </summary>
    public static CommandResult GetProject(string projectName)
    {
        // Exports a project as a zip, base64-encodes it and sends it on the project's download
        // topic.
        var result = new CommandResult();

        projectName = projectName?.Trim();
        // A blank name falls back to the active project; with none active the command fails with
        // usage text.
        if (string.IsNullOrEmpty(projectName))
        {
            if (string.IsNullOrEmpty(ActiveProject))
            {
                result.Success = false;
                result.Message = "No project name provided and no project is currently loaded. Usage: -getProject <project-name>";
                return result;
            }
            projectName = ActiveProject;
        }

        // The name, including a fallback active name, is validated like any other.
        if (!TryValidateProjectName(projectName, out var nameError))
        {
            result.Success = false;
            result.Message = nameError;
            return result;
        }

        var projectPath = Path.Combine(ProjectsRoot, projectName);
        if (!Directory.Exists(projectPath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found at '{projectPath}'.";
            return result;
        }

        try
        {
                // The whole project is zipped in memory, so its size is limited only by available
                // memory.
                var zipBytes = BuildProjectExportZip(projectName, projectPath);

                var base64 = Convert.ToBase64String(zipBytes);
                // The payload uses the same "zip64:" form that AddProject accepts, so a downloaded
                // project can be imported again.
                var rpcPayload = "zip64:" + base64;

                var responseTopic = $"$SYS/Calrorel/Projects/{projectName}/download";

                // Sent through SendTracePointData on a per-project download topic rather than as a
                // retained publish.
                StationRuntime.SendTracePointData(rpcPayload, responseTopic);

                _ = Logger.LogEventAsync(
                    Logger.Level.Information, Logger.Outcome.Success,
                    "GetProject", $"Project '{projectName}' exported ({zipBytes.Length:N0} bytes) → {responseTopic}",
                    "Project: {ProjectName}", projectName);

                result.Success = true;
                // KB uses integer division, so 2,047 bytes reports as 1 KB.
                result.Message = $"Project '{projectName}' exported ({zipBytes.Length / 1024:N0} KB). " +
                                 $"zip64 payload published on {responseTopic}";
        }
        catch (Exception ex)
        {
            // Zip or send errors become a failure carrying the exception message.
            result.Success = false;
            result.Message = $"Error exporting project '{projectName}': {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    // Entries are rooted under the project name; .git directories are skipped.
    internal static byte[] BuildProjectExportZip(string projectName, string projectPath)
    {
        // Builds the archive in a memory stream and returns its bytes.
        using var ms = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed; disposing the archive
        // writes the central directory, which is why ToArray comes after this block.
        using (var archive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
        {
            // Entries are made relative to the project root even during recursion.
            AddDirectoryToZip(archive, projectPath, projectName, projectPath);
        }

        return ms.ToArray();
    }

    private static void AddDirectoryToZip(
        System.IO.Compression.ZipArchive archive,
        string dir,
        string projectName,
        string projectRoot)
    {
        foreach (var file in Directory.EnumerateFiles(dir))
        {
            var relative = Path.GetRelativePath(projectRoot, file).Replace('\\', '/');
            // Entry names use forward slashes under a projectName/ root, so file a\b.lotnb in
            // project demo becomes "demo/a/b.lotnb", the single-root layout TryGetSingleRootFolder
            // expects on import.
            archive.CreateEntryFromFile(file, projectName + "/" + relative, System.IO.Compression.CompressionLevel.Optimal);
        }

        foreach (var subDir in Directory.EnumerateDirectories(dir))
        {
            // .git folders are skipped at every depth, matching ignoring case.
            if (string.Equals(new DirectoryInfo(subDir).Name, ".git", StringComparison.OrdinalIgnoreCase))
                continue;

            var relative = Path.GetRelativePath(projectRoot, subDir).Replace('\\', '/');
            // An explicit directory row ending in '/' keeps empty folders across an export and
            // re-import.
            archive.CreateEntry(projectName + "/" + relative + "/");
            AddDirectoryToZip(archive, subDir, projectName, projectRoot);
        }
    }

    /// <summary>
    /// Checks out a specific git branch or commit for a project. Reloads it when active.
    /// </summary>
    public static CommandResult ProjectCheckout(string argument)
    {
        // Runs a git checkout of a ref in a project, then reloads the project if it is the active
        // one.
        var result = new CommandResult();
        argument = argument?.Trim();

        if (string.IsNullOrEmpty(argument))
        {
            result.Success = false;
            result.Message = "Usage: -projectCheckout <project-name> <branch/tag/commit>";
            return result;
        }

        // The ref is the last space-separated token and the name is everything before it, so names
        // with spaces work: "My Proj v2" gives project "My Proj" and ref v2.
        var lastSpace = argument.LastIndexOf(' ');
        // No space, or only a leading one, means there is no project name.
        if (lastSpace <= 0)
        {
            result.Success = false;
            result.Message = "Usage: -projectCheckout <project-name> <branch/tag/commit>";
            return result;
        }

        var projectName = argument.Substring(0, lastSpace).Trim();
        var refName = argument.Substring(lastSpace + 1).Trim();

        if (!TryValidateProjectName(projectName, out var nameError))
        {
            result.Success = false;
            result.Message = nameError;
            return result;
        }

        var projectPath = Path.Combine(ProjectsRoot, projectName);
        if (!Directory.Exists(projectPath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found.";
            return result;
        }

        var ctx = new ProjectGitContext(projectName, projectPath);
        // Checkout is attempted without checking for git or a store first; GitHelper's error is
        // passed through on failure.
        var checkoutResult = GitHelper.Checkout(ctx, refName);

        if (!checkoutResult.Success)
        {
            result.Success = false;
            result.Message = $"Checkout failed: {checkoutResult.Error}";
            return result;
        }

        // The active project is reloaded so live entities match the checked-out files, and
        // LoadProject's result replaces the checkout message.
        if (string.Equals(ActiveProject, projectName, StringComparison.OrdinalIgnoreCase))
            return LoadProject(projectName);

        result.Success = true;
        result.Message = $"Checked out '{refName}' in project '{projectName}'.";
        // An inactive project only gets its manifest republished.
        PublishProjectManifestTopic(projectName);
        return result;
    }

    /// <summary>
    /// Pulls the latest changes from origin for a project. Reloads it when active.
    /// </summary>
    public static CommandResult ProjectPull(string projectName)
    {
        // Pulls from the remote and reloads the project when it is active, matched ignoring case.
        var result = new CommandResult();

        projectName = projectName?.Trim();
        if (string.IsNullOrEmpty(projectName))
        {
            result.Success = false;
            result.Message = "Project name is required.";
            return result;
        }

        if (!TryValidateProjectName(projectName, out var nameError))
        {
            result.Success = false;
            result.Message = nameError;
            return result;
        }

        var projectPath = Path.Combine(ProjectsRoot, projectName);
        if (!Directory.Exists(projectPath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found.";
            return result;
        }

        var ctx = new ProjectGitContext(projectName, projectPath);
        // No git or store check precedes the pull; failures carry GitHelper's error text.
        var pullResult = GitHelper.Pull(ctx);

        if (!pullResult.Success)
        {
            result.Success = false;
            result.Message = $"Pull failed: {pullResult.Error}";
            return result;
        }

        // As with checkout, an active project is reloaded and the load result is returned.
        if (string.Equals(ActiveProject, projectName, StringComparison.OrdinalIgnoreCase))
            return LoadProject(projectName);

        result.Success = true;
        result.Message = $"Pulled latest for project '{projectName}'.";
        PublishProjectManifestTopic(projectName);
        return result;
    }

    /// <summary>
    /// Pushes the latest commit for a project. Project must already have a git store.
    /// </summary>
    public static CommandResult ProjectPush(string projectName)
    {
        // Unlike pull and checkout, push checks for git and for a bare store before calling
        // GitHelper.
        var result = new CommandResult();

        projectName = projectName?.Trim();
        if (string.IsNullOrEmpty(projectName))
        {
            result.Success = false;
            result.Message = "Project name is required.";
            return result;
        }

        if (!TryValidateProjectName(projectName, out var nameError))
        {
            result.Success = false;
            result.Message = nameError;
            return result;
        }

        var projectPath = Path.Combine(ProjectsRoot, projectName);
        if (!Directory.Exists(projectPath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found.";
            return result;
        }

        if (!GitHelper.IsGitInstalled())
        {
            result.Success = false;
            result.Message = "Git is not installed on this system.";
            return result;
        }

        var ctx = new ProjectGitContext(projectName, projectPath);
        // A project without a bare store is reported as not a git repository.
        if (!GitHelper.HasProjectGitStore(projectName))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' is not a git repository.";
            return result;
        }

        var pushResult = GitHelper.Push(ctx);
        if (!pushResult.Success)
        {
            result.Success = false;
            // Falls back to the git output when no error text is available.
            result.Message = $"Push failed: {pushResult.Error ?? pushResult.Output}";
            return result;
        }

        result.Success = true;
        result.Message = $"Pushed latest for project '{projectName}'.";
        PublishProjectManifestTopic(projectName);
        return result;
    }

    /// <summary>
    /// Returns git status info (current branch, modified files, recent commits) for a project.
    /// Publishes the result to a retained MQTT topic.
    /// </summary>
    public static CommandResult ProjectStatus(string projectName)
    {
        // Builds a status JSON for a project, publishes it retained and returns it in Message.
        var result = new CommandResult();

        projectName = projectName?.Trim();
        if (string.IsNullOrEmpty(projectName))
        {
            result.Success = false;
            result.Message = "Project name is required.";
            return result;
        }

        if (!TryValidateProjectName(projectName, out var nameError))
        {
            result.Success = false;
            result.Message = nameError;
            return result;
        }

        var projectPath = Path.Combine(ProjectsRoot, projectName);
        if (!Directory.Exists(projectPath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found.";
            return result;
        }

        try
        {
            // Every git query runs only when a bare store exists; otherwise each field takes its
            // fallback below.
            var ctx = new ProjectGitContext(projectName, projectPath);
            var hasGit = GitHelper.HasProjectGitStore(projectName);
            var branchResult = hasGit ? GitHelper.GetCurrentBranch(ctx) : null;
            var statusResult = hasGit ? GitHelper.Status(ctx) : null;
            // Log is asked for 5 entries.
            var logResult = hasGit ? GitHelper.Log(ctx, 5) : null;
            var headResult = hasGit ? GitHelper.GetHeadCommit(ctx) : null;
            var headMessageResult = hasGit ? GitHelper.GetHeadMessage(ctx) : null;
            var isActive = string.Equals(ActiveProject, projectName, StringComparison.OrdinalIgnoreCase);

            // Each field falls back on its own: "N/A" for branch, empty strings for the rest.
            var statusInfo = new
            {
                name = projectName,
                active = isActive,
                gitStore = hasGit,
                branch = branchResult?.Success == true ? branchResult.Output.Trim() : "N/A",
                head = headResult?.Success == true ? headResult.Output.Trim() : "",
                headMessage = headMessageResult?.Success == true ? headMessageResult.Output.Trim() : "",
                modifiedFiles = statusResult?.Success == true ? statusResult.Output.Trim() : "",
                recentLog = logResult?.Success == true ? logResult.Output.Trim() : ""
            };

            var json = JsonSerializer.Serialize(statusInfo, new JsonSerializerOptions { WriteIndented = true });

            // Retained under the project's status topic, which RemoveProject clears.
            var topic = $"$SYS/Calrorel/Projects/{projectName}/status";
            PublishRetainedProjectTopic(topic, json);

            result.Success = true;
            result.Message = json;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error getting project status: {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Returns the manifest for a project and publishes it to a retained topic.
    /// </summary>
    public static CommandResult ProjectManifest(string projectName)
    {
        // Builds the manifest, publishes it retained and returns it in Message.
        var result = new CommandResult();

        projectName = projectName?.Trim();
        if (string.IsNullOrEmpty(projectName))
        {
            result.Success = false;
            result.Message = "Project name is required.";
            return result;
        }

        if (!TryValidateProjectName(projectName, out var nameError))
        {
            result.Success = false;
            result.Message = nameError;
            return result;
        }

        var projectPath = Path.Combine(ProjectsRoot, projectName);
        if (!Directory.Exists(projectPath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found.";
            return result;
        }

        try
        {
            // Built fresh from disk and git on every call.
            var manifest = BuildProjectManifestJson(projectName, projectPath);

            PublishRetainedProjectTopic($"$SYS/Calrorel/Projects/{projectName}/manifest", manifest);

            result.Success = true;
            result.Message = manifest;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error getting project manifest: {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Writes an entity back to its project file and stages + commits.
    /// Called by the Add* handlers when a project is active.
    /// </summary>
    public static void WriteBackAndCommit(string entityType, string entityName, string entityContent, bool isRemoval = false)
    {
        // With no active project, edits made through the live commands are not written to any
        // notebook.
        if (ActiveProject == null || ActiveProjectPath == null)
            return;

        // Without git nothing is written back, not even to the notebook files.
        if (!GitHelper.IsGitInstalled())
            return;

        try
        {
            // Makes sure a store exists before staging and committing.
            EnsureProjectGitStore(ActiveProject, ActiveProjectPath);
            var ctx = new ProjectGitContext(ActiveProject, ActiveProjectPath);

            if (isRemoval)
            {
                // Removal order: delete the matching cells, commit, then forget ownership so a
                // later unload does not try to remove the entity again.
                RemoveEntityFromProject(entityType, entityName);
                GitHelper.StageAndCommit(ctx, $"Remove {entityType}: {entityName}");
                // The type is normalized first, so a "visu" removal forgets the "panel" record.
                ForgetOwnedEntity(NormalizeOwnershipType(entityType), entityName);
            }
            else
            {
                // Update order: write the cell, commit, then point ownership at the cell where the
                // entity now lives.
                WriteEntityToProject(entityType, entityName, entityContent);
                GitHelper.StageAndCommit(ctx, $"Update {entityType}: {entityName}");
                RefreshOwnershipAfterWrite(entityType, entityName);
            }

            // The manifest is republished after either branch.
            PublishProjectManifestTopic(ActiveProject);
        }
        catch (Exception ex)
        {
            // Any failure is only logged; the live change that triggered the write-back stands.
            _ = Logger.LogEventAsync(
                Logger.Level.Error, Logger.Outcome.Fail, "WriteBackAndCommit",
                $"Failed to write back and commit {entityType} '{entityName}': {ex.Message}",
                "Error: {ErrorMessage}", ex.Message);
        }
    }

    /// <summary>
    /// Calls a public static handler method by name, mapping its outcome onto a CommandResult.
    /// </summary>
    private static CommandResult InvokeHandler(string nameSpace, string handlerName, string methodName, string argument)
    {
        try
        {
            // Type.GetType with a namespace-qualified name and no assembly name searches only the
            // calling assembly and the core library.
            var type = Type.GetType(nameSpace + "." + handlerName);
            if (type == null)
                return new CommandResult { Success = false, Message = $"Handler '{handlerName}' not found." };

            // Only public static methods are found; an ambiguous overload name throws and is
            // caught below.
            var method = type.GetMethod(
                methodName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

            if (method == null)
                return new CommandResult { Success = false, Message = $"Method '{methodName}' not found." };

            // A method without parameters is called without the argument; otherwise a single
            // string argument is passed, with null turned into an empty string.
            var methodParameters = method.GetParameters();
            object methodResult = methodParameters.Length == 0
                ? method.Invoke(null, null)
                : method.Invoke(null, new object[] { argument ?? string.Empty });

            // Any other return value, including null from a void method, counts as success with
            // the argument echoed as Message.
            if (methodResult is CommandResult cr)
                return cr;

            return new CommandResult { Success = true, Message = argument };
        }
        catch (Exception ex)
        {
            // Reflection wraps exceptions thrown by the target in TargetInvocationException, so
            // the inner message is preferred.
            return new CommandResult { Success = false, Message = ex.InnerException?.Message ?? ex.Message };
        }
    }

    // Clears only the entities this project loaded (explicit; no name/description heuristics).
    private static bool ClearProjectEntities()
        => ClearProjectEntities(ActiveProject);

    /// <summary>
    /// Tears down the entities recorded for the named project and returns false when the rules file
    /// or the ownership file could not be written.
    /// </summary>
    private static bool ClearProjectEntities(string projectName)
    {
        // With no project name only the pending dependency queue is cleared and the call reports
        // success.
        if (string.IsNullOrEmpty(projectName))
        {
            DependencyManager.ClearAllPending();
            return true;
        }

        // Owned names are captured before teardown so their retained topics can still be retracted
        // after the records are gone.
        var snapshot = SnapshotProjectEntities(projectName);

        // Ownership entries captured so they can be restored when the
        // cleared ownership cannot be persisted.
        var removals = EntityOwnershipStore.OwnedBy(projectName).ToList();

        // Things go first, through the retrying remover, so Things that others depend on are
        // removed after their dependants.
        RemoveProjectThings(EntityOwnershipStore.OwnedNames(projectName, "thing").ToList());

        // Theme packages are broker-wide: drop this project's themes through
        // the handler instead of wiping CompiledThemes directly.
        foreach (var name in EntityOwnershipStore.OwnedNames(projectName, "theme").ToList())
        {
            // Only themes still compiled are removed; a theme already gone is skipped without
            // logging.
            if (ThemeHandler.CompiledThemes.ContainsKey(name))
                ThemeHandler.RemoveTheme(name);
        }

        // Agents before routes.
        foreach (var name in EntityOwnershipStore.OwnedNames(projectName, "agent").ToList())
        {
            // Agents are removed directly through RouteHandler; each failure is logged and
            // teardown continues.
            LogTeardownResult("RemoveAgent", RouteHandler.RemoveAgent(name));
        }

        // Routes, actions, models, Python scripts and panels go through reflection in this order;
        // a failed removal is logged and does not stop the rest.
        foreach (var name in EntityOwnershipStore.OwnedNames(projectName, "route").ToList())
        {
            LogTeardownResult("RemoveRoute", InvokeHandler("TalroTix.Routes", "RouteHandler", "RemoveRoute", name));
        }

        foreach (var name in EntityOwnershipStore.OwnedNames(projectName, "action").ToList())
        {
            LogTeardownResult("RemoveAction", InvokeHandler("TalroTix.Actions", "ActionHandler", "RemoveAction", name));
        }

        foreach (var name in EntityOwnershipStore.OwnedNames(projectName, "model").ToList())
        {
            LogTeardownResult("RemoveModel", InvokeHandler("TalroTix.Models", "ModelHandler", "RemoveModel", name));
        }

        foreach (var name in EntityOwnershipStore.OwnedNames(projectName, "python").ToList())
        {
            LogTeardownResult("RemovePython", InvokeHandler("TalroTix.Python", "PythonExecutor", "RemovePython", name));
        }

        foreach (var name in EntityOwnershipStore.OwnedNames(projectName, "panel").ToList())
        {
            LogTeardownResult("RemoveVisu", InvokeHandler("TalroTix.Visus", "VisusHandler", "RemoveVisu", name));
        }

        // Rules are removed last.
        var rulesCleared = ClearProjectLoadedRules(projectName);

        // Drops every remaining record of the project, including the rule records
        // ClearProjectLoadedRules already removed.
        EntityOwnershipStore.RemoveProject(projectName);
        // The write result is returned together with rulesCleared.
        var ownershipCleared = PersistEntityOwnership();
        if (!ownershipCleared)
        {
            // Restore the removed records (in memory only) so state stays
            // consistent with what's persisted.
            foreach (var (type, name, previous) in removals)
                EntityOwnershipStore.Set(type, name, previous);
        }
        // With ActiveProject null at unload this empties both name sets; on a reload it removes
        // the previous project's names.
        RebuildOwnershipProjections();
        // Pending dependency items are dropped so nothing waits on an entity that was just
        // removed.
        DependencyManager.ClearAllPending();
        // Retained topics of the captured entities are cleared with empty payloads.
        RetractEntitySysTopics(snapshot);
        PublishEntityOwnershipRetained();
        // True only when both the rules file and the ownership file were written.
        return rulesCleared && ownershipCleared;
    }

    /// <summary>
    /// Removes only rules explicitly recorded as loaded from the active project.
    /// Built-ins and previously existing custom rules are left untouched.
    /// </summary>
    private static bool ClearProjectLoadedRules()
        => ClearProjectLoadedRules(ActiveProject);

    /// <summary>
    /// Removes the named project's rules, writes the rules file, then drops and persists their
    /// ownership records.
    /// </summary>
    private static bool ClearProjectLoadedRules(string projectName)
    {
        // With no project name the list is empty, but the rules file is still written below.
        var rules = string.IsNullOrEmpty(projectName)
            ? new List<(string Type, string Name, EntityOwnershipEntry Entry)>()
            : EntityOwnershipStore.OwnedBy(projectName)
                .Where(e => string.Equals(e.Type, "rule", StringComparison.OrdinalIgnoreCase))
                .ToList();

        // The routing map is rebuilt only when at least one rule was removed.
        if (rules.Count > 0)
        {
            foreach (var (_, ruleName, _) in rules)
            {
                // Built-in rules are never recorded as owned, so this call only sees custom names.
                PermissionRules.RemoveNonBuiltInRule(ruleName);
            }
            ScriptManager.RebuildTopicRoutingMap();
        }

        // The rules file is written before ownership changes; when it fails, ownership records
        // stay untouched and the caller sees false.
        if (!PermissionRules.PersistCurrentRules())
            return false;

        // Records are removed by their stored type and name.
        foreach (var (type, name, _) in rules)
            EntityOwnershipStore.Remove(type, name);

        if (!PersistEntityOwnership())
        {
            // Restore exactly the ownership records removed above (in memory
            // only): the caller sees a failure and rules are still loaded.
            foreach (var (type, name, previous) in rules)
                EntityOwnershipStore.Set(type, name, previous);
            return false;
        }

        // Projections and the retained ownership topic are refreshed only after both writes
        // succeeded.
        RebuildOwnershipProjections();
        PublishEntityOwnershipRetained();
        return true;
    }

    /// <summary>
    /// Both sets are cleared first, so with no active project they end up empty.
    /// </summary>
    private static void RebuildOwnershipProjections()
    {
        ProjectLoadedRuleNames.Clear();
        ProjectLoadedThemeNames.Clear();
        if (string.IsNullOrEmpty(ActiveProject))
            return;

        // OwnedNames filters the store by project and type; only rule and theme names are
        // projected.
        foreach (var name in EntityOwnershipStore.OwnedNames(ActiveProject, "rule"))
            ProjectLoadedRuleNames.Add(name);
        foreach (var name in EntityOwnershipStore.OwnedNames(ActiveProject, "theme"))
            ProjectLoadedThemeNames.Add(name);
    }

    /// <summary>
    /// Records which project, notebook file and cell an entity came from.
    /// </summary>
    private static void RecordLoadedOwnership(
        string projectName,
        string projectPath,
        string type,
        LotEntity entity)
    {
        // Entities without a name get no record.
        if (entity == null || string.IsNullOrWhiteSpace(entity.Name))
            return;

        // Built-in rules are never recorded as project-owned, so unloading a project cannot remove
        // them.
        if (type == "rule" &&
            PermissionRules.IsBuiltInRule(entity.Name))
        {
            return;
        }

        // The file is stored relative to the project with forward slashes, or empty when the
        // entity has no source file.
        var file = string.IsNullOrEmpty(entity.SourceFile)
            ? ""
            : ProjectManifestBuilder.ToForwardSlashRelative(projectPath, entity.SourceFile);

        EntityOwnershipStore.Set(type, entity.Name, new EntityOwnershipEntry
        {
            Project = projectName,
            File = file,
            Cell = entity.CellIndex
        });
    }

    /// <summary>
    /// "visu" and "panel" map to panel, null becomes action, and any other value is trimmed and
    /// lower-cased: " Visu " gives panel and "Route" gives route.
    /// </summary>
    private static string NormalizeOwnershipType(string entityType)
        => entityType?.Trim().ToLowerInvariant() switch
        {
            "visu" or "panel" => "panel",
            { } value => value,
            null => "action"
        };

    /// <summary>
    /// Re-points an entity's ownership record at the notebook cell that now holds it, after a
    /// write-back.
    /// </summary>
    private static void RefreshOwnershipAfterWrite(string entityType, string entityName)
    {
        if (string.IsNullOrEmpty(ActiveProject) || string.IsNullOrEmpty(ActiveProjectPath) ||
            string.IsNullOrWhiteSpace(entityName))
        {
            return;
        }

        // The ownership type and the notebook entity type are derived separately; MapEntityType
        // falls back to Action for unknown types.
        var normalizedType = NormalizeOwnershipType(entityType);
        var entityEnum = MapEntityType(entityType);
        // The first notebook with a matching cell wins; when none matches, the existing record is
        // left as it was.
        foreach (var file in LotnbParser.FindLotnbFiles(ActiveProjectPath))
        {
            var cell = LotnbParser.FindEntityCellIndex(file, entityEnum, entityName);
            if (cell < 0)
                continue;

            EntityOwnershipStore.Set(normalizedType, entityName, new EntityOwnershipEntry
            {
                Project = ActiveProject,
                File = ProjectManifestBuilder.ToForwardSlashRelative(ActiveProjectPath, file),
                Cell = cell
            });
            PersistEntityOwnership();
            RebuildOwnershipProjections();
            PublishEntityOwnershipRetained();
            return;
        }
    }

    private static void LoadProjectRuleOwnership()
    {
        EntityOwnershipStore.Reset();
        EntityOwnershipStore.LoadOrMigrate(
            EntityOwnershipPath,
            ReadPersistedActiveProject(),
            EnumerateRunningEntitiesForMigration());
        RebuildOwnershipProjections();
    }

    // Logs and returns false when the ownership file could not be written.
    private static bool PersistEntityOwnership()
    {
        // The path resolves through LotStateFiles each time, so a legacy file name is honoured.
        var path = EntityOwnershipPath;
        var persisted = EntityOwnershipStore.Persist(path);
        if (!persisted)
        {
            _ = Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                "PersistEntityOwnership",
                "Failed to persist entity ownership metadata.",
                "Path: {Path}",
                path);
        }
        return persisted;
    }

    private static bool PersistProjectRuleOwnership() => PersistEntityOwnership();

    /// <summary>
    /// Returns the remembered project name or null; never throws.
    /// </summary>
    private static string ReadPersistedActiveProject()
    {
        // A missing file means there is no remembered project.
        if (!File.Exists(ActiveProjectStatePath))
            return null;

        try
        {
            var json = File.ReadAllText(ActiveProjectStatePath);
            using var doc = JsonDocument.Parse(json);
            // Returns null when the "project" property is absent, not a string, or blank after
            // trimming.
            if (!doc.RootElement.TryGetProperty("project", out var projectElement))
                return null;

            var name = projectElement.ValueKind == JsonValueKind.String
                ? projectElement.GetString()?.Trim()
                : null;
            return string.IsNullOrEmpty(name) ? null : name;
        }
        catch (Exception ex)
        {
            // Malformed JSON or read errors are logged as warnings and treated as no remembered
            // project.
            _ = Logger.LogEventAsync(
                Logger.Level.Warning, Logger.Outcome.Fail, "ReadPersistedActiveProject",
                $"Failed to read persisted active project: {ex.Message}",
                "Error: {ErrorMessage}", ex.Message);
            return null;
        }
    }

    // Persist the live project name (null clears it). Written on every
    // load/unload so the broker restores the same active project after a
    // restart instead of coming up standalone.
    private static bool PersistActiveProjectState(string projectName)
    {
        // Writes {"project":name} or deletes the file for a null name; returns false after logging
        // any failure.
        string tempPath = null;
        try
        {
            var path = ActiveProjectStatePath;
            var dir = Path.GetDirectoryName(path);
            Directory.CreateDirectory(dir);
            // A null or empty name deletes the file instead of storing an empty value.
            if (string.IsNullOrEmpty(projectName))
            {
                if (File.Exists(path))
                    File.Delete(path);
                return true;
            }
            // Atomic replace: a failed File.Move must not destroy the previous
            // good state file and force a standalone boot on the next restart.
            tempPath = Path.Combine(dir, $".{Path.GetFileName(path)}.tmp-{Guid.NewGuid():N}");
#pragma warning disable IL2026, IL3050 // anonymous object is primitive-only — AOT-safe
            // The temp file sits in the same folder as the target, and its name starts with a dot
            // plus a random suffix.
            File.WriteAllText(tempPath, JsonSerializer.Serialize(new { project = projectName }));
#pragma warning restore IL2026, IL3050
            // The move replaces the old file in one step; on failure the catch deletes the temp
            // file and the previous state file is left as it was.
            File.Move(tempPath, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            _ = Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                "PersistActiveProjectState",
                $"Failed to persist active project state: {ex.Message}",
                "Error: {ErrorMessage}",
                ex.Message);
            // Temp-file cleanup is attempted even when the write itself failed; its own errors are
            // ignored.
            try
            {
                if (!string.IsNullOrEmpty(tempPath) && File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch { }
            return false;
        }
    }

    /// <summary>
    /// Loads Thing cells through one Thing transaction per cell, retaining the
    /// project's mount context. Failed Things surface in the normal project load bundle.
    /// </summary>
    private static void LoadProjectThings(
        string projectName,
        string projectPath,
        LotnbParseResult parseResult,
        List<string> loadErrors,
        ProjectThingLoadReport report)
    {
        // Loads Thing units into the shared Thing runtime, recording ownership and filling the
        // Thing part of the load report.
        if (parseResult.Things.Count == 0)
            return;

        // Checked once per load; with a denial every Thing unit is skipped and reported both in
        // the error list and in report.Failed.
        var loadDenial = ThingCreationDenial();
        // Each unit from GroupThingUnits is materialized by one AddThings call under the project's
        // name and the current actor.
        foreach (var entity in LotnbParser.GroupThingUnits(parseResult.Things))
        {
            if (loadDenial != null)
            {
                loadErrors.Add(
                    $"⚠ [Thing] {entity.Name}: skipped — {loadDenial}.");
                report.Failed.Add(
                    new ProjectThingLoadFailure(
                        entity.Name,
                        $"skipped — {loadDenial}"));
                continue;
            }

            // One grouped cell per call.
            var materialization = ThingRuntime().AddThings(
                entity.Content,
                ThingActor(),
                null,
                CommandSurfaces.Cli,
                false,
                projectName,
                null);
            // Error text joins the diagnostic messages with "; ", falling back to Message when
            // there are none.
            if (!materialization.Success)
            {
                var error = materialization.Errors.Count > 0
                    ? string.Join(
                        "; ",
                        materialization.Errors.Select(
                            diagnostic => diagnostic.Message))
                    : materialization.Message;
                loadErrors.Add(
                    $"Thing '{entity.Name}': {error}");
                report.Failed.Add(
                    new ProjectThingLoadFailure(entity.Name, error));
                continue;
            }

            // Loaded names and plan steps are appended in unit order.
            report.Loaded.AddRange(materialization.Things);
            report.Plan.AddRange(materialization.Plan);
            // Each materialized name gets its own record pointing at the unit's file and cell
            // index.
            foreach (var thingName in materialization.Things)
            {
                // Every name the cell materialized is owned through that cell.
                RecordLoadedOwnership(
                    projectName,
                    projectPath,
                    "thing",
                    new LotEntity
                    {
                        EntityType = LotEntityType.Thing,
                        Name = thingName,
                        Content = entity.Content,
                        SourceFile = entity.SourceFile,
                        CellIndex = entity.CellIndex
                    });
            }
        }

        // Count roots vs templates from the runtime store.
        var things = TryListThings();
        // A name-to-kind map built from the runtime listing; when the listing is unavailable the
        // method returns and Roots and Templates stay zero.
        var kindByName = things is not null
            ? things.Things.ToDictionary(
                thing => thing.Name,
                thing => thing.Kind,
                StringComparer.Ordinal)
            : null;
        if (kindByName is null)
            return;

        // Kind "template" counts as a template and any other known kind as a root; names missing
        // from the listing count as neither.
        foreach (var thingName in report.Loaded)
        {
            if (!kindByName.TryGetValue(thingName, out var kind))
                continue;
            if (kind == "template")
                report.Templates++;
            else
                report.Roots++;
        }
    }

    // Retries failed removals while each pass makes progress, so things that
    // others depend on are removed after their dependants.
    private static void RemoveProjectThings(List<string> names)
    {
        // Keeps retrying the failed removals while each pass makes progress. With names [B, A]
        // where A depends on B, pass one removes A and fails B, and pass two removes B. A pass
        // where every removal fails logs the failures and stops.
        while (names.Count > 0)
        {
            var failures = new List<(string Name, CommandResult Result)>();
            foreach (var name in names)
            {
                var result = RemoveProjectThing(name);
                if (result.Success)
                    LogTeardownResult("RemoveThing", result);
                else
                    failures.Add((name, result));
            }

            // No forward progress: report the collected failures and stop retrying.
            if (failures.Count == names.Count)
            {
                // Failures are logged once, in the pass that made no progress; earlier failures
                // are retried instead of logged.
                foreach (var (_, result) in failures)
                    LogTeardownResult("RemoveThing", result);
                break;
            }

            // Only the failed names go into the next pass.
            names = failures.Select(entry => entry.Name).ToList();
        }
    }

    /// <summary>
    /// Removes one Thing as the current actor through the CLI surface and converts the outcome to a
    /// CommandResult.
    /// </summary>
    private static CommandResult RemoveProjectThing(string name)
    {
        var removed = ThingRuntime().RemoveThing(
            name,
            ThingActor(),
            null,
            CommandSurfaces.Cli,
            null);
        // Blank diagnostic messages are dropped from Errors.
        return new CommandResult
        {
            Success = removed.Success,
            Message = removed.Message,
            Errors = removed.Errors
                .Select(error => error.Message)
                .Where(text => !string.IsNullOrWhiteSpace(text))
                .ToList()
        };
    }

    /// <summary>
    /// Falls back to the literal actor "root" when no requesting user is set.
    /// </summary>
    private static string ThingActor()
    {
        var actor = LotCommandDispatcher.CurrentRequestingUser;
        return string.IsNullOrWhiteSpace(actor) ? "root" : actor;
    }

    // Snapshot of the current Things; null while the storage root is absent.
    private static TalroTix.Things.ThingListResult TryListThings()
    {
        // Returns null without a base path, so Things are left out of manifests and migration.
        try
        {
            return string.IsNullOrWhiteSpace(StationRuntime.CFBasePath)
                ? null
                : ThingRuntime().ListThings();
        }
        catch (Exception exception)
        {
            // Listing failures are logged at debug level and also yield null.
            Serilog.Log.Debug(exception, "Thing library is unavailable; the entity manifest omits Things.");
            return null;
        }
    }

    // Returns null when the requesting user may create Things (or no user context is set).
    private static string ThingCreationDenial()
    {
        // Without a requesting user no check is made and creation is allowed.
        var requestingUser = LotCommandDispatcher.CurrentRequestingUser;
        if (string.IsNullOrWhiteSpace(requestingUser))
            return null;

        // An unknown user is denied, just like one that fails the permission check.
        var user = MQTTUsers.GetUserByUsername(requestingUser);
        if (user is not null && PermissionRules.CheckPermission(
                OperationType.ThingManagementCreation, user))
        {
            return null;
        }

        return $"user '{requestingUser}' lacks ThingManagementCreation";
    }

    /// <summary>
    /// Same rule as ThingCreationDenial, checked against AgentManagementCreation.
    /// </summary>
    private static string AgentCreationDenial()
    {
        var requestingUser = LotCommandDispatcher.CurrentRequestingUser;
        if (string.IsNullOrWhiteSpace(requestingUser))
            return null;

        var user = MQTTUsers.GetUserByUsername(requestingUser);
        if (user is not null && PermissionRules.CheckPermission(
                OperationType.AgentManagementCreation, user))
        {
            return null;
        }

        return $"user '{requestingUser}' lacks AgentManagementCreation";
    }

    private static ProjectEntitySnapshot SnapshotProjectEntities()
        => SnapshotProjectEntities(ActiveProject);

    /// <summary>
    /// Groups the named project's owned names by type so their retained topics can be retracted.
    /// </summary>
    private static ProjectEntitySnapshot SnapshotProjectEntities(string projectName)
    {
        var snapshot = new ProjectEntitySnapshot();
        if (string.IsNullOrEmpty(projectName))
            return snapshot;

        foreach (var (type, name, _) in EntityOwnershipStore.OwnedBy(projectName))
        {
            if (string.IsNullOrWhiteSpace(name))
                continue;

            // Types are lower-cased before matching; theme records have no case here, so theme
            // topics are never retracted by this path.
            switch (type.ToLowerInvariant())
            {
                case "action":
                    snapshot.Actions.Add(name);
                    break;
                case "model":
                    snapshot.Models.Add(name);
                    break;
                case "route":
                    snapshot.Routes.Add(name);
                    break;
                case "agent":
                    snapshot.Agents.Add(name);
                    break;
                case "rule":
                    snapshot.ProjectRules.Add(name);
                    break;
                case "python":
                    snapshot.PythonScripts.Add(name);
                    break;
                case "panel":
                    snapshot.Panels.Add(name);
                    break;
                case "thing":
                    snapshot.Things.Add(name);
                    break;
            }
        }

        return snapshot;
    }

    /// <summary>
    /// Logs failed teardown results as warnings; successful or null results log nothing.
    /// </summary>
    private static void LogTeardownResult(string operation, CommandResult result)
    {
        if (result is null)
            return;

        if (!result.Success)
        {
            // Message comes first, then Errors, skipping blanks, joined by "; ": Message "x" with
            // Errors ["", "y"] gives "x; y".
            var reason = result.Message;
            if (result.Errors is not null && result.Errors.Count > 0)
            {
                reason = string.Join(
                    "; ",
                    result.Errors.Prepend(result.Message)
                        .Where(s => !string.IsNullOrWhiteSpace(s)));
            }
            _ = Logger.LogEventAsync(
                Logger.Level.Warning, Logger.Outcome.Fail, "ClearProjectEntities",
                $"{operation} failed: {reason}",
                "Operation: {Operation}", operation);
        }
    }

    /// <summary>Drops only project-owned entity topics.</summary>
    private static void RetractEntitySysTopics(ProjectEntitySnapshot snapshot)
    {
        // Retracts each captured entity's retained topic; every Thing has three topics.
        if (snapshot == null)
            return;

        foreach (var name in snapshot.Actions)
            RetractSysTopic($"$SYS/Calrorel/Actions/{name}");
        foreach (var name in snapshot.Models)
            RetractSysTopic($"$SYS/Calrorel/Models/{name}");
        foreach (var name in snapshot.Routes)
            RetractSysTopic($"$SYS/Calrorel/Routes/{name}");
        foreach (var name in snapshot.Agents)
            RetractSysTopic(TalroTix.Agents.Bus.AgentTopics.Definition(name));
        foreach (var name in snapshot.ProjectRules)
            RetractSysTopic($"$SYS/Calrorel/Rules/{name}");
        foreach (var name in snapshot.Panels)
            RetractSysTopic($"$SYS/Calrorel/Visus/{name}");
        foreach (var name in snapshot.Things)
        {
            // Source, tree and status topics of each Thing are cleared.
            RetractSysTopic(TalroTix.Things.ThingSysPublisher.SourceTopic(name));
            RetractSysTopic(TalroTix.Things.ThingSysPublisher.TreeTopic(name));
            RetractSysTopic(TalroTix.Things.ThingSysPublisher.StatusTopic(name));
        }
    }

    /// <summary>
    /// Empty retained publish on a single topic is the MQTT idiom for
    /// "delete it". Only the entity-specific path is touched.
    /// </summary>
    private static void RetractSysTopic(string topic)
    {
        // Blank topics are ignored.
        if (string.IsNullOrWhiteSpace(topic))
            return;
        StationRuntime.SendPublishOfTopic(topic, string.Empty, InternalMqttClientId, 0, retain: true);
    }

    // Themes and built-in rules are broker-global; clears only project entities.
    [Obsolete("Use ClearProjectEntities — themes and built-in rules are broker-global.")]
    private static void ClearAllEntities()
    {
        ClearProjectEntities();
    }

    /// <summary>
    /// Updates the entity's cell in place when one exists, otherwise appends a new cell to the
    /// primary notebook.
    /// </summary>
    private static void WriteEntityToProject(string entityType, string entityName, string entityContent)
    {
        if (string.IsNullOrWhiteSpace(entityName))
            return;

        var entityEnum = MapEntityType(entityType);
        var lotnbFiles = LotnbParser.FindLotnbFiles(ActiveProjectPath);

        // The first notebook holding a matching cell is updated and no other file is touched.
        foreach (var file in lotnbFiles)
        {
            var cellIndex = LotnbParser.FindEntityCellIndex(file, entityEnum, entityName);
            if (cellIndex >= 0)
            {
                UpdateCellInFile(file, cellIndex, entityContent, entityEnum, entityName);
                return;
            }
        }

        // Don't append an empty cell: there is no source to store.
        if (string.IsNullOrWhiteSpace(entityContent))
        {
            _ = Logger.LogEventAsync(
                Logger.Level.Warning, Logger.Outcome.Fail, "WriteEntityToProject",
                $"Skipped appending {entityType} '{entityName}' — the command carried no source to store.",
                "Entity: {EntityName}", entityName);
            return;
        }

        // New entities go into the primary notebook as a python or lot cell depending on type.
        var targetFile = GetPrimaryNotebookFile(lotnbFiles);
        AppendCellToFile(targetFile, entityContent, entityEnum);
    }

    /// <summary>
    /// Deletes every cell defining the entity in every notebook, so copies in several files all
    /// disappear.
    /// </summary>
    private static void RemoveEntityFromProject(string entityType, string entityName)
    {
        if (string.IsNullOrWhiteSpace(entityName))
            return;

        var entityEnum = MapEntityType(entityType);
        var lotnbFiles = LotnbParser.FindLotnbFiles(ActiveProjectPath);

        foreach (var file in lotnbFiles)
            RemoveEntityCellsFromFile(file, entityEnum, entityName);
    }

    /// <summary>
    /// Replaces one cell's content and rewrites the notebook; nothing is written when the cells
    /// cannot be read or the index is past the end.
    /// </summary>
    private static void UpdateCellInFile(string filePath, int cellIndex, string newContent,
        LotEntityType entityType, string entityName)
    {
        var json = File.ReadAllText(filePath);
        var cells = LotnbParser.DeserializeCells(json);

        if (cells != null && cellIndex < cells.Count)
        {
            if (entityType == LotEntityType.Python)
            {
                // Python content is split into a script name and a body before storage.
                var (scriptName, value) = LotnbParser.FormatPythonCellForStorage(newContent);
                cells[cellIndex].ScriptName = scriptName;
                cells[cellIndex].Value = value;
            }
            else if (cells[cellIndex].Language?.ToLowerInvariant() == "lot")
            {
                // The cell may pack several LOT entities; editing one rewrites
                // only that entity's block so the others survive.
                cells[cellIndex].Value = LotnbParser.ReplaceLotEntityBlock(
                    cells[cellIndex].Value, entityType, entityName, newContent);
            }
            else
            {
                // Cells that are neither Python nor LOT are replaced wholesale.
                cells[cellIndex].Value = newContent;
            }

            // The whole notebook is serialized and written back.
            var updatedJson = LotnbParser.SerializeCells(cells);
            File.WriteAllText(filePath, updatedJson);
        }
    }

    /// <summary>
    /// Removes matching cells from one notebook and rewrites it only when something was removed.
    /// </summary>
    private static void RemoveEntityCellsFromFile(string filePath, LotEntityType entityType, string entityName)
    {
        // An unreadable notebook file has nothing to remove.
        var cells = LotnbParser.TryReadCells(filePath);
        if (cells == null)
            return;

        bool anyRemoved = false;
        // Walks backward so RemoveAt does not shift indices still to be visited.
        for (int i = cells.Count - 1; i >= 0; i--)
        {
            if (LotnbParser.CellDefinesEntity(cells[i], entityType, entityName))
            {
                // The warning is logged before the cell is removed, naming any other entities it
                // held.
                WarnIfCellHoldsOtherEntities(cells[i], filePath, entityType, entityName);
                cells.RemoveAt(i);
                anyRemoved = true;
            }
        }

        // Untouched notebooks are not rewritten.
        if (!anyRemoved)
            return;

        var updatedJson = LotnbParser.SerializeCells(cells);
        File.WriteAllText(filePath, updatedJson);
    }

    // Removing a cell also drops any other LOT entities packed into it;
    // log a warning naming them.
    private static void WarnIfCellHoldsOtherEntities(
        LotnbCell cell, string filePath, LotEntityType removedType, string removedName)
    {
        // Only LOT cells can hold several entities.
        if (cell.Language?.ToLowerInvariant() != "lot")
            return;

        // Every other entity in the cell, matched by type and case-insensitive name.
        var others = LotnbParser.ListCellEntities(cell.Value)
            .Where(e => e.EntityType != removedType ||
                        !string.Equals(e.Name, removedName, StringComparison.OrdinalIgnoreCase))
            .Select(e => $"{e.EntityType} '{e.Name}'")
            .ToList();
        if (others.Count == 0)
            return;

        _ = Logger.LogEventAsync(
            Logger.Level.Warning, Logger.Outcome.Fail, "RemoveEntityFromProject",
            $"Removing {removedType} '{removedName}' also dropped " +
            $"{string.Join(", ", others)} — they share one cell in " +
            $"{Path.GetFileName(filePath)}.",
            "Entity: {EntityName}", removedName);
    }

    /// <summary>
    /// Appends a single cell and rewrites the notebook.
    /// </summary>
    private static void AppendCellToFile(string filePath, string content, LotEntityType entityType)
    {
        List<LotnbCell> cells;
        // An existing notebook is read and extended.
        if (File.Exists(filePath))
        {
            var json = File.ReadAllText(filePath);
            cells = LotnbParser.DeserializeCells(json);
        }
        else
        {
            // A missing file starts as an empty cell list, so the primary notebook is created on
            // the first append.
            cells = new List<LotnbCell>();
        }

        // Python cells store the script name separately from the body.
        if (entityType == LotEntityType.Python)
        {
            var (scriptName, value) = LotnbParser.FormatPythonCellForStorage(content);
            cells.Add(new LotnbCell
            {
                Kind = 2,
                Language = "python",
                Value = value,
                ScriptName = scriptName
            });
        }
        else
        {
            // Every other entity kind is stored as a lot cell with the raw content.
            cells.Add(new LotnbCell
            {
                Kind = 2,
                Language = "lot",
                Value = content
            });
        }

        var updatedJson = LotnbParser.SerializeCells(cells);
        File.WriteAllText(filePath, updatedJson);
    }

    /// <summary>
    /// Removes working-tree files and directories, keeping any .git/ directory.
    /// </summary>
    private static void ClearProjectWorkTree(string projectPath)
    {
        // Deletes files and folders of the work tree, keeping .git; read-only files are deleted
        // too.
        if (!Directory.Exists(projectPath))
            return;

        foreach (var file in Directory.GetFiles(projectPath))
            DeleteFileForce(file);

        // A top-level .git folder is kept, matched ignoring case.
        foreach (var dir in Directory.GetDirectories(projectPath))
        {
            if (string.Equals(Path.GetFileName(dir), ".git", StringComparison.OrdinalIgnoreCase))
                continue;
            DeleteDirectoryForce(dir);
        }
    }

    /// <summary>
    /// Clears the read-only flag before deleting, since File.Delete throws on a read-only file on
    /// Windows.
    /// </summary>
    private static void DeleteFileForce(string file)
    {
        var attrs = File.GetAttributes(file);
        if ((attrs & FileAttributes.ReadOnly) != 0)
            File.SetAttributes(file, attrs & ~FileAttributes.ReadOnly);
        File.Delete(file);
    }

    /// <summary>
    /// Tries to delete both the work tree and the git folder; a failure on one is logged and the
    /// other is still attempted.
    /// </summary>
    private static void RemoveFailedClone(string workTree, string gitDir)
    {
        foreach (var dir in new[] { workTree, gitDir })
        {
            try
            {
                if (Directory.Exists(dir))
                    DeleteDirectoryForce(dir);
            }
            catch (Exception ex)
            {
                _ = Logger.LogEventAsync(
                    Logger.Level.Warning, Logger.Outcome.Fail, "AddProject",
                    $"Could not remove '{dir}' after a failed clone: {ex.Message}",
                    "Clone cleanup");
            }
        }
    }

    /// <summary>
    /// Deletes every file in the tree individually, clearing read-only flags, and then removes the
    /// emptied folders.
    /// </summary>
    private static void DeleteDirectoryForce(string dir)
    {
        // Delete files first, clearing read-only flags
        foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            DeleteFileForce(file);
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Picks the notebook that receives newly created entities.
    /// </summary>
    private static string GetPrimaryNotebookFile(string[] lotnbFiles)
    {
        // With no notebooks the target is project.lotnb in the active project's root, which
        // AppendCellToFile creates.
        if (lotnbFiles == null || lotnbFiles.Length == 0)
            return Path.Combine(ActiveProjectPath, "project.lotnb");

        // Custom notebooks are preferred over the well-known per-type files.
        const int customFileWeight = 1000;
        var wellKnown = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "models.lotnb", "actions.lotnb", "routes.lotnb", "rules.lotnb",
            "python.lotnb", "themes.lotnb", "panels.lotnb", "things.lotnb", "project.lotnb"
        };

        // Score is the cell count plus 1000 for a custom file name; the highest wins and the
        // earlier file wins ties. models.lotnb with 40 cells scores 40, custom.lotnb with 3 scores
        // 1003 and is chosen.
        string best = null;
        int bestScore = -1;

        foreach (var file in lotnbFiles)
        {
            var name = Path.GetFileName(file);
            bool isWellKnown = wellKnown.Contains(name);
            int cellCount = CountLotnbCells(file);
            int composite = cellCount + (isWellKnown ? 0 : customFileWeight);
            if (composite > bestScore)
            {
                bestScore = composite;
                best = file;
            }
        }

        // The fallback is only reached when every file scored below zero.
        return best ?? lotnbFiles[0];
    }

    /// <summary>
    /// Counts cells by deserializing the notebook JSON with case-insensitive property names.
    /// </summary>
    private static int CountLotnbCells(string filePath)
    {
        try
        {
            var json = File.ReadAllText(filePath);
            var cells = System.Text.Json.JsonSerializer.Deserialize<List<LotnbCell>>(
                json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return cells?.Count ?? 0;
        }
        catch
        {
            // Unreadable or malformed files count as zero cells.
            return 0;
        }
    }

    private static string GetTargetFile(string entityType)
    {
        var fileName = entityType?.ToLowerInvariant() switch
        {
            "model" => "models.lotnb",
            "action" => "actions.lotnb",
            "route" => "routes.lotnb",
            "rule" => "rules.lotnb",
            "python" => "python.lotnb",
            "theme" => "themes.lotnb",
            "panel" or "visu" => "panels.lotnb",
            "thing" => "things.lotnb",
            _ => "project.lotnb"
        };

        return Path.Combine(ActiveProjectPath, fileName);
    }

    /// <summary>
    /// Unknown or null types map to Action; the input is lower-cased but not trimmed.
    /// </summary>
    private static LotEntityType MapEntityType(string entityType)
    {
        return entityType?.ToLowerInvariant() switch
        {
            "model" => LotEntityType.Model,
            "action" => LotEntityType.Action,
            "route" => LotEntityType.Route,
            "agent" => LotEntityType.Agent,
            "rule" => LotEntityType.Rule,
            "python" => LotEntityType.Python,
            "theme" => LotEntityType.Theme,
            "panel" or "visu" => LotEntityType.Panel,
            "thing" => LotEntityType.Thing,
            _ => LotEntityType.Action
        };
    }

    /// <summary>
    /// Derives a project name from a git URL. "git@host:team/demo.git" drops ".git" and keeps
    /// "demo" after the last slash; "git@host:demo.git" has no slash, so the colon step yields
    /// "demo".
    /// </summary>
    private static string ExtractProjectNameFromUrl(string url)
    {
        var name = url.TrimEnd('/');
        // The ".git" suffix is matched case-sensitively, like the detection in AddProject.
        if (name.EndsWith(".git"))
            name = name[..^4];
        var lastSlash = name.LastIndexOf('/');
        if (lastSlash >= 0)
            name = name[(lastSlash + 1)..];

        var colon = name.LastIndexOf(':');
        if (colon >= 0)
            name = name[(colon + 1)..];

        // An empty result becomes "project".
        return string.IsNullOrEmpty(name) ? "project" : name;
    }

    /// <summary>
    /// Exact, case-sensitive match against the reserved folder name.
    /// </summary>
    private static bool IsReservedProjectDirectory(string name) =>
        string.Equals(name, GitStoresDirectoryName, StringComparison.Ordinal);

    /// <summary>
    /// Returns false with a user-facing error for reserved names, separators or invalid file-name
    /// characters.
    /// </summary>
    private static bool TryValidateProjectName(string projectName, out string error)
    {
        error = null;
        if (IsReservedProjectDirectory(projectName))
        {
            error = $"'{GitStoresDirectoryName}' is a reserved directory and not a project.";
            return false;
        }
        // Separators are checked separately so the message can suggest hyphens instead.
        if (projectName.IndexOf('/') >= 0 || projectName.IndexOf('\\') >= 0)
        {
            error = "Project name cannot contain '/' or '\\' (use hyphens or spaces instead, e.g. 'Traceability-System').";
            return false;
        }

        if (projectName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            error = "Project name contains invalid file name characters.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Recursive copy that overwrites existing files and optionally skips .git folders and files.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir, bool excludeGit = false)
    {
        // A trailing separator keeps the recursion guard below from matching a sibling folder
        // whose name only begins the same way.
        var destPath = Path.GetFullPath(destDir) + Path.DirectorySeparatorChar;

        Directory.CreateDirectory(destDir);

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var fileName = Path.GetFileName(file);
            // A .git file is skipped as well as a .git folder when excludeGit is set; the match is
            // case-sensitive.
            if (excludeGit && fileName == ".git")
                continue;
            var destFile = Path.Combine(destDir, fileName);
            // Existing files at the destination are overwritten.
            File.Copy(file, destFile, overwrite: true);
        }

        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var dirName = new DirectoryInfo(dir).Name;
            if (excludeGit && dirName == ".git")
                continue;

            // Skip a subdirectory that contains the destination (no endless recursion).
            var dirFullPath = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
            // Example: copying /a into /a/b/copy: when visiting /a/b the destination starts with
            // "/a/b/", so b is not descended into.
            if (!destPath.StartsWith(dirFullPath, StringComparison.OrdinalIgnoreCase))
                CopyDirectory(dir, Path.Combine(destDir, dirName), excludeGit);
        }
    }

    /// <summary>
    /// Only republishes the active-project topic.
    /// </summary>
    private static void PublishProjectInfo(string projectName)
    {
        PublishActiveProjectRetained(projectName);
    }

    /// <summary>
    /// Lists every live entity with its ownership origin and counts per kind, for the manifests.
    /// </summary>
    private static (List<object> entities, object counts) EnumerateCurrentEntities()
    {
        var actions = TalroTix.LOT.LiveLotCollections.Actions();
        var models = TalroTix.LOT.LiveLotCollections.Models();
        var routes = TalroTix.LOT.LiveLotCollections.Routes();
        var programs = PermissionRules.CompiledScripts;
        var customRules = programs.Keys
            .Where(n => !string.IsNullOrWhiteSpace(n) && !PermissionRules.IsBuiltInRule(n))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var pythonScripts = PythonExecutor.GetRegisteredScripts()
            .ToList();
        var panelNames = TalroTix.LOT.LiveLotCollections.PanelNames();

        var entities = new List<object>();

        // Route-event actions and nameless entries are left out; each entry's origin comes from
        // the ownership store.
        foreach (var a in actions)
        {
            if (!a.IsRouteEvent && !string.IsNullOrWhiteSpace(a.Name))
                entities.Add(new { type = "action", name = a.Name, origin = EntityOwnershipStore.OriginFor("action", a.Name) });
        }
        foreach (var m in models)
        {
            if (!string.IsNullOrWhiteSpace(m.Name))
                entities.Add(new { type = "model", name = m.Name, origin = EntityOwnershipStore.OriginFor("model", m.Name) });
        }
        // Route providers that are agent definitions are listed as agents.
        foreach (var r in routes)
        {
            if (string.IsNullOrWhiteSpace(r.Name))
                continue;
            // Agent definitions are listed as agents, as in the ownership store.
            var ownershipType = OwnershipTypeOf(r);
            entities.Add(new { type = ownershipType, name = r.Name, origin = EntityOwnershipStore.OriginFor(ownershipType, r.Name) });
        }
        foreach (var rule in customRules)
        {
            entities.Add(new { type = "rule", name = rule, origin = EntityOwnershipStore.OriginFor("rule", rule) });
        }
        foreach (var py in pythonScripts.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(py))
                entities.Add(new { type = "python", name = py, origin = EntityOwnershipStore.OriginFor("python", py) });
        }
        foreach (var panel in panelNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(panel))
                entities.Add(new { type = "panel", name = panel, origin = EntityOwnershipStore.OriginFor("panel", panel) });
        }

        // Things are included only when the listing succeeded; otherwise their count stays zero.
        var thingCount = 0;
        var thingList = TryListThings();
        if (thingList is not null && thingList.Success)
        {
            thingCount = thingList.Things.Count;
            foreach (var thing in thingList.Things)
            {
                if (!string.IsNullOrWhiteSpace(thing.Name))
                    entities.Add(new
                    {
                        type = "thing",
                        name = thing.Name,
                        origin = EntityOwnershipStore.OriginFor("thing", thing.Name)
                    });
            }
        }

        // Counts of the loaded runtime inventory.
        var actionCount = actions.Count(a => !a.IsRouteEvent && !string.IsNullOrWhiteSpace(a.Name));
        var modelCount = models.Count;
        var agentCount = routes.Count(IsAgent);
        // Routes exclude agents: 5 providers with 2 agent definitions give routes 3 and agents 2.
        var routeCount = routes.Count - agentCount;
        var ruleCount = programs.Keys.Count(n => !PermissionRules.IsBuiltInRule(n));
        var pythonCount = pythonScripts.Count;
        var panelCount = panelNames.Count;
        var counts = new
        {
            actions = actionCount,
            models = modelCount,
            routes = routeCount,
            agents = agentCount,
            rules = ruleCount,
            python = pythonCount,
            panels = panelCount,
            things = thingCount
        };

        return (entities, counts);
    }

    /// <summary>
    /// A provider whose Type is AGENT_DEFINITION, ignoring case, is an agent.
    /// </summary>
    private static bool IsAgent(RouteProvider route)
    {
        return string.Equals(route.Type, "AGENT_DEFINITION", StringComparison.OrdinalIgnoreCase);
    }

    private static string OwnershipTypeOf(RouteProvider route) => IsAgent(route) ? "agent" : "route";

    /// <summary>
    /// Returns the first non-blank error, or Message when there is none.
    /// </summary>
    private static string FirstError(CommandResult result)
    {
        return result.Errors.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e)) ?? result.Message;
    }

    /// <summary>
    /// Iterator over every named live entity, typed as the ownership store expects; it runs only as
    /// far as the consumer enumerates and reads live handler state at that time.
    /// </summary>
    private static IEnumerable<(string Type, string Name)> EnumerateRunningEntitiesForMigration()
    {
        foreach (var action in ActionHandler.SnapshotActions())
        {
            if (!action.IsRouteEvent && !string.IsNullOrWhiteSpace(action.Name))
                yield return ("action", action.Name);
        }

        foreach (var model in ModelHandler.SnapshotModels())
        {
            if (!string.IsNullOrWhiteSpace(model.Name))
                yield return ("model", model.Name);
        }

        // Agent definitions are yielded with the "agent" type via OwnershipTypeOf.
        foreach (var route in RouteHandler.SnapshotRoutes())
        {
            if (!string.IsNullOrWhiteSpace(route.Name))
                yield return (OwnershipTypeOf(route), route.Name);
        }

        foreach (var name in PermissionRules.CompiledScripts.Keys)
        {
            if (!string.IsNullOrWhiteSpace(name) && !PermissionRules.IsBuiltInRule(name))
                yield return ("rule", name);
        }

        foreach (var name in PythonExecutor.GetRegisteredScripts())
        {
            if (!string.IsNullOrWhiteSpace(name))
                yield return ("python", name);
        }

        foreach (var name in VisusHandler.SnapshotPanelNames())
        {
            if (!string.IsNullOrWhiteSpace(name))
                yield return ("panel", name);
        }

        var things = TryListThings();
        if (things is not null && things.Success)
        {
            foreach (var thing in things.Things)
            {
                if (!string.IsNullOrWhiteSpace(thing.Name))
                    yield return ("thing", thing.Name);
            }
        }

        // Themes are included here, unlike in EnumerateCurrentEntities.
        foreach (var name in ThemeHandler.CompiledThemes.Keys)
        {
            if (!string.IsNullOrWhiteSpace(name))
                yield return ("theme", name);
        }
    }

    /// <summary>
    /// Builds a compact manifest of all live entities, with an optional load report.
    /// </summary>
    internal static string BuildLoadedEntityManifestJson(
        string projectName,
        string summaryMessage,
        object load = null)
    {
        var (entities, counts) = EnumerateCurrentEntities();
        var payload = new
        {
            message = summaryMessage,
            project = projectName,
            entities,
            counts
        };
        var options = new JsonSerializerOptions { WriteIndented = false };
        // Without a load report the JSON has no "load" property at all rather than a null one.
        if (load == null)
            return JsonSerializer.Serialize(payload, options);

        return JsonSerializer.Serialize(new
        {
            message = summaryMessage,
            project = projectName,
            entities,
            counts,
            load
        }, options);
    }

    /// <summary>
    /// After a combined add+load, the inner LoadProject message is "Project '…' loaded…".
    /// Relabel it as an add-and-load, keeping the load report.
    /// </summary>
    internal static string RelabelLoadedManifestAsAdded(string loadJson, string projectName)
    {
        // Default message when the load JSON carries none.
        var message = $"Project '{projectName}' loaded.";
        object loadPayload = null;
        try
        {
            // The load message is parsed as JSON; its "message" text is reused.
            using var load = JsonDocument.Parse(loadJson);
            if (load.RootElement.TryGetProperty("message", out var m))
            {
                var t = m.GetString();
                if (!string.IsNullOrWhiteSpace(t))
                    message = t;
            }
            // The load element is cloned so it stays valid after the document is disposed.
            if (load.RootElement.TryGetProperty("load", out var load0))
                loadPayload = load0.Clone();
        }
        catch (JsonException)
        {
            // Non-JSON input is used as the message text itself.
            if (!string.IsNullOrWhiteSpace(loadJson))
                message = loadJson;
        }
        // Example message: "Project 'demo' added and loaded. Project 'demo' loaded: 12 entities
        // loaded successfully."
        return BuildLoadedEntityManifestJson(
            projectName,
            $"Project '{projectName}' added and loaded. {message}",
            loadPayload);
    }

    /// <summary>
    /// Builds entity manifest from in-memory state only. No disk reads.
    /// </summary>
    public static string BuildEntityManifestFromMemory()
    {
        // Same entity list and counts as the load manifest, with the active project name and no
        // message.
        var (entities, counts) = EnumerateCurrentEntities();
        var payload = new
        {
            project = ActiveProject,
            entities,
            counts
        };
        return JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>
    /// Returns a live entity manifest from in-memory LOT state.
    /// </summary>
    public static CommandResult ListEntities()
    {
        // Always succeeds; the manifest is in Message.
        return new CommandResult
        {
            Success = true,
            Message = BuildEntityManifestFromMemory()
        };
    }

    /// <summary>
    /// Asks the MQTT service to republish the station information.
    /// </summary>
    private static void PublishEntitySnapshot()
    {
        try
        {
            // A missing MQTT service means no refresh; any failure is swallowed.
            var mqttService = MQTTServiceStartup.GetMqttService();
            mqttService?.SendInformation();
        }
        catch
        {
            // Best-effort refreshable station info sync.
        }
    }

    /// <summary>
    /// Owned names grouped by type, captured before teardown for topic retraction.
    /// </summary>
    private sealed class ProjectEntitySnapshot
    {
        public List<string> Actions { get; } = new();
        public List<string> Models { get; } = new();
        public List<string> Routes { get; } = new();
        public List<string> Agents { get; } = new();
        public List<string> PythonScripts { get; } = new();
        public List<string> Panels { get; } = new();
        public List<string> ProjectRules { get; } = new();
        public List<string> Things { get; } = new();
    }

    /// <summary>
    /// Path comparison matching the platform's file system case sensitivity.
    /// </summary>
    private static class PathInternal
    {
        /// <summary>
        /// Windows paths compare ignoring case, other platforms compare exactly.
        /// </summary>
        public static readonly StringComparison PathComparison =
            OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
    }
}
