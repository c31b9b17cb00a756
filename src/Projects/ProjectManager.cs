/*
 * Manages broker projects: folders under a projects root holding .lotnb notebooks, each paired
 * with a git store kept in a separate reserved folder. Initialize must run first, because it sets
 * ProjectsRoot and loads the entity ownership ledger (EntityOwnershipStore) that most other
 * members read. Loading parses a project's notebooks, tears down what the previous owner
 * registered, registers the new entities in dependency order through the live handlers, records
 * each one in the ledger, and only then sets ActiveProject and republishes retained MQTT topics.
 * Projects come in by git clone, folder copy, zip file or base64 zip; unload and remove run the
 * same ledger-driven teardown before state is cleared or folders are deleted. Entity edits made
 * while a project is active flow through WriteBackAndCommit into notebook cells and a git commit,
 * and the git commands (log, show, restore, commit, pull, push, checkout) return JSON built from
 * GitHelper output.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TalroTix.Actions;
using TalroTix.Agents.Bus;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Models;
using TalroTix.MQTT;
using TalroTix.Python;
using TalroTix.Routes;
using TalroTix.Rules;
using TalroTix.Station;
using TalroTix.Things;
using TalroTix.Users;
using TalroTix.Visus;
using TalroTix.VoT;
using static TalroTix.Actions.ActionHandler;
using static TalroTix.Commands.LotCommandDispatcher;

namespace TalroTix.Projects;

/// <summary>
/// Holds no instance state: every member shares the static ActiveProject, ActiveProjectPath and
/// ProjectsRoot fields and the ownership ledger in EntityOwnershipStore, so a change made by one
/// command is visible to the next command at once.
/// </summary>
public static class ProjectManager
{
    /// <summary>Max total uncompressed bytes when extracting a project zip (decompression-bomb guard).</summary>
    public const long MaxZipUncompressedBytes = 256L * 1024 * 1024; // 256 MB

    /// <summary>Max file entries allowed in a project zip.</summary>
    public const int MaxZipEntries = 20_000;

    /// <summary>
    /// Subdirectory under the projects root holding each project's internal git store,
    /// keeping the project working tree clean and out of command matching.
    /// </summary>
    public const string GitStoresDirectoryName = ".git-stores";

    /// <summary>
    /// Case-insensitive projection of the ledger: the theme names that ActiveProject owns.
    /// RebuildOwnershipProjections clears this set and refills it after every ledger change, and it
    /// stays empty while no project is active.
    /// </summary>
    private static readonly HashSet<string> ProjectLoadedThemeNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Rule counterpart of the theme set, filled by the same rebuild. RemoveAllProjectRules reads
    /// it to learn which rule topics to retract, so it must be rebuilt whenever the ledger or
    /// ActiveProject changes.
    /// </summary>
    private static readonly HashSet<string> ProjectLoadedRuleNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Retained topic that carries the JSON array built by BuildProjectsListJson; it is refreshed
    /// after every add, remove, duplicate, load or unload.
    /// </summary>
    private const string ProjectsListTopic = "$SYS/Calrorel/Projects/list";
    /// <summary>
    /// Retained topic that carries either {"activeProject":"unloaded"} or the active name with
    /// status "loaded", as written by PublishActiveProjectRetained.
    /// </summary>
    private const string ProjectsActiveTopic = "$SYS/Calrorel/Projects/active";
    /// <summary>
    /// Retained topic that carries the ownership publication; it is republished after each ledger
    /// change that persists.
    /// </summary>
    private const string EntitiesOwnershipTopic = "$SYS/Calrorel/Entities/ownership";
    /// <summary>
    /// Client id used for every retained publish and retraction made from this class, so these
    /// messages carry the broker's internal identity and not the identity of the requesting user.
    /// </summary>
    private const string InternalMqttClientId = TalroTix.Helpers.BrokerMqttClientIds.InternalSentinel + "NoraVance";

    /// <summary>
    /// Number of commits read into each git snapshot used by the manifest and status topics; the
    /// status JSON lists all of them under "commits".
    /// </summary>
    internal const int StatusCommitCount = 20;
    /// <summary>
    /// Limit used by ProjectLog when no limit= option is given.
    /// </summary>
    internal const int DefaultLogLimit = 20;
    /// <summary>
    /// Upper bound for limit= in ProjectLog; a value of 0, or anything above 200, is rejected
    /// before git is called.
    /// </summary>
    internal const int MaxLogLimit = 200;
    /// <summary>
    /// ProjectShow refuses blobs larger than 4 × 1024 × 1024 = 4,194,304 bytes, and checks the size
    /// before reading any content.
    /// </summary>
    internal const long MaxShowBytes = 4L * 1024 * 1024;
    /// <summary>
    /// Number of commits joined into the plain-text "recent_commits" field of the status JSON, one
    /// "short subject" pair per line.
    /// </summary>
    private const int LegacyRecentCommitCount = 5;

    /// <summary>
    /// Shared by the status, log, show, restore and commit JSON, so all of them use camelCase
    /// property names for serialized records and indented output.
    /// </summary>
    private static readonly JsonSerializerOptions HistoryJsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>
    /// Null means standalone mode. LoadProjectFromPath assigns it only after every entity is
    /// registered, and UnloadProject clears it before teardown starts.
    /// </summary>
    public static string? ActiveProject { get; private set; } = null;
    /// <summary>
    /// Paired with ActiveProject and set and cleared alongside it; notebook write-back resolves its
    /// files under this folder with a null-forgiving operator.
    /// </summary>
    public static string? ActiveProjectPath { get; private set; } = null;
    /// <summary>
    /// Null until Initialize runs; most members combine it with a project name using ProjectsRoot!,
    /// so calling them before Initialize fails.
    /// </summary>
    public static string? ProjectsRoot { get; private set; } = null;

    /// <summary>
    /// Location of the ledger file, resolved by LotStateFiles.Resolve from the two file names
    /// passed to it; Initialize, the persist helpers and the reload helper all use this one path.
    /// </summary>
    internal static string EntityOwnershipPath =>
        TalroTix.Station.LotStateFiles.Resolve(
            "project-entity-ownership.json",
            "Tom.Rook.project-rules.json");

    // Persisted across broker restarts so a broker started without a project (e.g. by the MSI
    // agent service) can re-activate the last selected one via RestoreLastActiveProject.
    internal static string ActiveProjectStatePath => Path.Combine(StationRuntime.CFBasePath, "bin", "active-project.json");

    /// <summary>
    /// Commit subject label for an entity type. The wire type stays <c>route</c>; it
    /// renders as <c>connector</c> to match what the operator sees everywhere else.
    /// </summary>
    internal static string CommitSubjectLabel(string? entityType)
    {
        // Trims and lowercases the type before comparing, so " Route " becomes "connector", null
        // or "" becomes "entity", and "Model" becomes "model".
        var normalized = entityType?.Trim().ToLowerInvariant();
        return normalized == "route" ? "connector" : string.IsNullOrEmpty(normalized) ? "entity" : normalized;
    }

    /// <summary>
    /// Builds a commit subject such as "Update connector: Feed" from ("Update", "route", "Feed");
    /// WriteBackAndCommit uses the verbs "Update" and "Remove".
    /// </summary>
    internal static string FormatEntityCommitSubject(string verb, string? entityType, string entityName)
        => $"{verb} {CommitSubjectLabel(entityType)}: {entityName}";

    /// <summary>
    /// Maps a command's entity type onto the type key the ledger stores, so that panel edits
    /// arriving as "visu" and those arriving as "panel" land on the same ledger entry.
    /// </summary>
    private static string NormalizeOwnershipType(string? entityType)
    {
        // Trims and lowercases; "visu" and "panel" both yield "panel" and null yields "action",
        // but an empty or blank string stays "" because the fallback only covers null.
        var normalized = entityType?.Trim().ToLowerInvariant();
        return normalized is "visu" or "panel" ? "panel" : normalized ?? "action";
    }

    /// <summary>
    /// Records which <c>.lotnb</c> file and cell an entity now lives in, so divider boxes in
    /// published entity manifests always reflect the current on-disk layout — including after
    /// inline <c>@setAction</c> commands or uploads append new cells at the end of a project.
    /// </summary>
    private static void RefreshOwnershipAfterWrite(string? entityType, string entityName)
    {
        // Without an active project or a usable name there is no ledger owner to record, so the
        // ledger is left as it is.
        if (string.IsNullOrEmpty(ActiveProject) || string.IsNullOrEmpty(ActiveProjectPath) || string.IsNullOrWhiteSpace(entityName))
        {
            return;
        }

        // Two type spellings are needed: the ledger keys entries by the normalized string, while
        // the notebook search takes the parser's enum, into which MapEntityType turns unknown
        // strings as Action.
        var ownershipType = NormalizeOwnershipType(entityType);
        var lotEntityType = MapEntityType(entityType);
        // Notebooks are searched in the order FindLotnbFiles returns them, and the first file
        // holding a cell for the entity wins; if no file holds one, nothing changes.
        foreach (var file in LotnbParser.FindLotnbFiles(ActiveProjectPath))
        {
            // A negative index means this notebook has no cell defining the entity, so the search
            // moves on to the next file.
            var cellIndex = LotnbParser.FindEntityCellIndex(file, lotEntityType, entityName);
            if (cellIndex >= 0)
            {
                // Set overwrites any earlier entry for the same type and name, so an entity moved
                // to another file or cell by the write-back ends up with its current location.
                EntityOwnershipStore.Set(ownershipType, entityName, new EntityOwnershipEntry
                {
                    Project = ActiveProject,
                    File = ProjectManifestBuilder.ToForwardSlashRelative(ActiveProjectPath, file),
                    Cell = cellIndex
                });
                // The result is not checked here; PersistEntityOwnership logs its own failure, and
                // the projections and publication below still run.
                PersistEntityOwnership();
                RebuildOwnershipProjections();
                PublishEntityOwnershipRetained();
                return;
            }
        }
    }

    /// <summary>
    /// Initializes the project manager — sets ProjectsRoot, creates directory if needed.
    /// </summary>
    public static void Initialize()
    {
        // The projects root is always "projects" under the station base path, so every project
        // name resolves to a folder directly beneath it.
        ProjectsRoot = Path.Combine(StationRuntime.CFBasePath, "projects");
        Directory.CreateDirectory(ProjectsRoot);
        // The ledger is emptied before loading so that records from an earlier Initialize in the
        // same process cannot survive into the new one.
        EntityOwnershipStore.Reset();
        // LoadOrMigrate receives the persisted active project name and a lazy list of every
        // running entity; it decides how to use them, and because the list is an iterator, the
        // live collections are read only when it enumerates them.
        EntityOwnershipStore.LoadOrMigrate(
            EntityOwnershipPath,
            ReadPersistedActiveProject(),
            EnumerateRunningEntitiesForMigration());
        // No project is active yet at this point, so this leaves both projections empty; they fill
        // once a load sets ActiveProject.
        RebuildOwnershipProjections();
    }

    /// <summary>
    /// Re-activates the project that was active the last time it was selected, if any.
    /// Called after the MQTT server is up, so a broker started without a project (e.g. by the
    /// MSI agent service) recovers its active project instead of going standalone. A no-op if
    /// a project is already active or no project was ever selected.
    /// </summary>
    public static CommandResult RestoreLastActiveProject()
    {
        // Both no-op cases report success, so a startup caller can treat any non-failure as
        // "nothing more to do".
        CommandResult result = new CommandResult { Success = true };

        // Checked first, so an already active project is never reloaded or replaced here.
        if (!string.IsNullOrEmpty(ActiveProject))
        {
            result.Message = $"Project '{ActiveProject}' is already active.";
            return result;
        }

        // Returns null when the state file is missing, unreadable, not JSON, or has no string
        // "project" value.
        string? persisted = ReadPersistedActiveProject();
        if (string.IsNullOrEmpty(persisted))
        {
            result.Message = "No previously active project to restore.";
            return result;
        }

        // The persisted name is not validated here; LoadProject validates it, so a name that fails
        // validation yields a failed CommandResult from that call.
        string projectPath = Path.Combine(ProjectsRoot!, persisted);
        if (!Directory.Exists(projectPath))
        {
            // Clear the stale selection so it is not retried on the next start.
            PersistActiveProjectState(null);
            // Success is still reported: a missing folder is treated as "nothing to restore", and
            // the stale file has just been deleted.
            result.Message = $"Previously active project '{persisted}' was not found; broker remains standalone.";
            return result;
        }

        // Goes through LoadProject, not the path overload, so the name is trimmed and validated
        // exactly as for an operator command.
        return LoadProject(persisted);
    }

    /// <summary>
    /// Reads the {"project": "..."} document written by PersistActiveProjectState; a non-string or
    /// blank value counts as no selection.
    /// </summary>
    private static string? ReadPersistedActiveProject()
    {
        if (!File.Exists(ActiveProjectStatePath))
        {
            return null;
        }

        try
        {
            // File.ReadAllText and JsonDocument.Parse both throw on bad input; the catch below
            // turns any such failure into a logged warning and a null result.
            using var doc = JsonDocument.Parse(File.ReadAllText(ActiveProjectStatePath));
            if (doc.RootElement.TryGetProperty("project", out var value))
            {
                // Only a JSON string counts; a number or object under "project" yields null rather
                // than its raw text.
                var name = value.ValueKind == JsonValueKind.String ? value.GetString()?.Trim() : null;
                return string.IsNullOrEmpty(name) ? null : name;
            }
        }
        catch (Exception ex)
        {
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "ReadPersistedActiveProject", "Failed to read persisted active project: " + ex.Message, "Error: {ErrorMessage}", ex.Message);
        }

        return null;
    }

    /// <summary>
    /// A null or empty name deletes the state file; any other name rewrites it. It returns false
    /// instead of throwing, so callers can add a warning and carry on.
    /// </summary>
    private static bool PersistActiveProjectState(string? projectName)
    {
        string? tempPath = null;
        try
        {
            var path = ActiveProjectStatePath;
            var dir = Path.GetDirectoryName(path)!;
            // Creates the bin folder if it is missing, so the first write on a fresh install does
            // not fail.
            Directory.CreateDirectory(dir);

            // Clearing means deleting the file, which ReadPersistedActiveProject reads back as "no
            // selection".
            if (string.IsNullOrEmpty(projectName))
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return true;
            }

            // The temp file sits in the same folder with a unique suffix
            // (".active-project.json.tmp-" plus 32 hex digits), so the target is replaced by one
            // move rather than written in place.
            tempPath = Path.Combine(dir, $".{Path.GetFileName(path)}.tmp-{Guid.NewGuid():N}");
            // The content is serialized from an anonymous object, giving e.g. {"project":"Demo"},
            // which is the shape ReadPersistedActiveProject expects.
            File.WriteAllText(tempPath, JsonSerializer.Serialize(new { project = projectName }));
            File.Move(tempPath, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            // Logged at Error level, unlike the read path's Warning, because failing here can make
            // the next start activate the wrong project or none.
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "PersistActiveProjectState", "Failed to persist active project state: " + ex.Message, "Error: {ErrorMessage}", ex.Message);
            // Removes the half-written temp file when the failure came after it was created; a
            // failure in this cleanup is ignored so the original error stands.
            try
            {
                if (!string.IsNullOrEmpty(tempPath) && File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // Best effort cleanup only.
            }

            return false;
        }
    }

    /// <summary>
    /// Gets the path to a project's git repository directory.
    /// </summary>
    public static string GetGitStorePath(string projectName)
    {
        // Example: the root "/data/projects" and project "Demo" give
        // "/data/projects/.git-stores/Demo". The name is not validated here, so callers validate
        // first.
        return Path.Combine(ProjectsRoot!, GitStoresDirectoryName, projectName);
    }

    /// <summary>
    /// Republishes the retained project list, active project, project manifests and entity ownership.
    /// </summary>
    public static void PublishRetainedState()
    {
        // Republishes everything a newly connected subscriber would need: the project list, the
        // active project, one manifest and status pair per project folder, and the ownership
        // ledger.
        RefreshRetainedProjectsList();
        PublishActiveProjectRetained(ActiveProject);
        PublishAllProjectManifests();
        PublishEntityOwnershipRetained();
    }

    /// <summary>
    /// Ensures a project has an initialized git store (creates if missing).
    /// </summary>
    public static void EnsureProjectGitStore(string projectName, string workTree)
    {
        // Without git the project simply has no store; the git commands then fail in
        // TryOpenGitProject with GIT_NOT_INSTALLED.
        if (!GitHelper.IsGitInstalled()) return;

        // The context pairs the project name with its work tree; GitHelper resolves the separate
        // store path from it.
        var context = new ProjectGitContext(projectName, workTree);

        // A .git dir still sitting inside the working tree is the pre-segregation layout:
        // move it to the git-store before re-initializing.
        GitHelper.MigrateInlineGitIfPresent(context);
        // An existing store is left as it is, which makes this call cheap to repeat, and
        // WriteBackAndCommit does repeat it on every entity edit.
        if (GitHelper.HasProjectGitStore(projectName))
        {
            return;
        }

        // A new store gets an initial commit right away, so status and log calls find a HEAD from
        // then on.
        GitHelper.Init(context);
        GitHelper.InitialCommit(context);
    }

    /// <summary>
    /// Switches the active project — parses all .lotnb files and registers their entities.
    /// </summary>
    public static CommandResult LoadProject(string projectName)
    {
        CommandResult result = new CommandResult();

        // Trimmed before the empty check, so "  " is reported as a missing name rather than as a
        // folder lookup.
        projectName = projectName?.Trim();
        if (string.IsNullOrEmpty(projectName))
        {
            result.Success = false;
            result.Message = "Project name is required.";
            return result;
        }

        // Rejects ".git-stores", names with slashes or characters invalid in file names, and "."
        // or "..", so the name can only address a direct child of the projects root.
        if (!TryValidateProjectName(projectName, out var validationError))
        {
            result.Success = false;
            result.Message = validationError;
            return result;
        }

        // The folder must already exist; loading never creates a project.
        string projectPath = Path.Combine(ProjectsRoot!, projectName);
        if (!Directory.Exists(projectPath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found at '{projectPath}'.";
            return result;
        }

        // Validation and lookup are done; the actual teardown and registration are shared with
        // callers that already know the folder.
        return LoadProjectFromPath(projectName, projectPath);
    }

    /// <summary>
    /// Loads a project from an absolute directory path.
    /// The caller is responsible for placing the directory at <paramref name="absolutePath"/> and passing it here.
    /// </summary>
    public static CommandResult LoadProjectFromPath(string projectName, string absolutePath)
    {
        CommandResult result = new CommandResult();
        // Checked again here because this overload is public and can be called with any path.
        if (string.IsNullOrEmpty(absolutePath) || !Directory.Exists(absolutePath))
        {
            result.Success = false;
            result.Message = $"Project directory not found: '{absolutePath}'.";
            return result;
        }

        string projectPath = absolutePath;

        try
        {
            // Parse all .lotnb files
            LotnbParseResult parseResult = LotnbParser.ParseDirectory(projectPath);
            // DedupeEntities runs before anything else reads the parse result, so the counts, the
            // teardown keep set and the registrations all see the deduplicated lists.
            LotnbParser.DedupeEntities(parseResult);

            // Only a parse with errors and zero entities aborts, and it aborts before any
            // teardown. A project with some errors loads its valid entities and reports the errors
            // as warnings, and an empty project with no errors loads with 0 entities.
            if (parseResult.TotalEntities == 0 && parseResult.Errors.Count > 0)
            {
                result.Success = false;
                result.Message = $"Failed to parse project '{projectName}'.";
                result.Errors = parseResult.Errors;
                return result;
            }

            // ─── Replace semantics: tear down the outgoing project's Things, actions,
            //     models, routes, python, panels and project rules before the new project
            //     loads, so each project is a self-contained unit. Entities whose name
            //     collides with one the incoming project defines are overwritten by that
            //     load instead of removed — removing then reloading left them down, and a
            //     shadowed model's pending dependencies died with it. Stand-alone (unowned)
            //     entities with the same names as the incoming project are then removed so
            //     the new project owns those names.
            //     Themes and built-in permission rules are broker-global and untouched.
            ProjectTeardownResult outgoingTeardown = string.IsNullOrEmpty(ActiveProject)
                && EntityOwnershipStore.OwnedBy(projectName).Count > 0
                ? ClearProjectEntities(projectName, clearPendingDependencies: true, keep: DeclaredTeardownKeys(projectName, parseResult))
                : ClearProjectEntities();
            // The teardown just above uses the keep set only when no project is active but the
            // ledger still records entities for the incoming name; otherwise it tears down
            // ActiveProject, which is also the path taken when reloading the same project. This
            // call then removes any action or model that still has a name the incoming project
            // declares.
            RemoveStandaloneShadowedBy(parseResult);
            // Teardown failures do not stop the load; each one becomes a warning such as "could
            // not stop the previous project's route 'Feed': busy".
            List<string> warnings = new List<string>(outgoingTeardown.Failures.Select(failure =>
                $"Warning: could not stop the previous project's {failure}; it is still running."));

            // Parse errors from a partial parse are added after the teardown warnings, so the
            // warning list reads in the order the problems arose.
            if (parseResult.Errors.Count > 0)
            {
                warnings.AddRange(parseResult.Errors);
            }

            // ─── Register entities in dependency order ───
            // 1. Models first (actions/pages reference them)
            // 2. Actions second (connectors reference them)
            // 3. Routes third (agents use connectors)
            // 4. Agents fourth
            // 5. Rules fifth (optional)
            // 6. Python/Theme/Panels/Things last
            int loaded = 0;
            // The report records per-category counts and the Thing plan, and ends up under the
            // "load" key of the manifest JSON returned as the result message.
            var loadReport = new ProjectLoadReport();

            // Custom models first: actions and agents may reference custom model tokens
            // when they are registered, including arguments supplied with @useModel.
            if (parseResult.Models.Count > 0)
            {
                // Taken before ParseModels runs, so it holds only the source of models that were
                // loaded before this project; it is appended after the new source when the config
                // file is written.
                List<string> previousModels = ModelHandler.SnapshotModels()
                    .Where(m => !string.IsNullOrWhiteSpace(m.OriginalCode))
                    .Select(m => m.OriginalCode!)
                    .ToList();
                // Cells are joined with a blank line between them so each entity's source stays
                // separate when the handler parses one combined text.
                var lotCode = string.Join(Environment.NewLine + Environment.NewLine,
                    parseResult.Models.Select(e => e.Content));
                ModelHandler.ParseModels(lotCode);
                // Counts declared models, not models that parsed successfully, so a model that
                // fails to parse still adds to the total. The file write that follows stores the
                // new source first and then the earlier originals.
                loaded += parseResult.Models.Count;
                loadReport.Entities.Models = parseResult.Models.Count;

                // Persist merged model source to config file so the entities survive a broker restart.
                File.WriteAllText(StationRuntime.ConfigPathModels, string.Join(Environment.NewLine + Environment.NewLine, parseResult.Models.Select(e => e.Content).Concat(previousModels)));

                // Ownership is recorded for every declared model, whether or not it registered, so
                // a later teardown still tries to remove each declared name.
                foreach (LotEntity model in parseResult.Models)
                {
                    RecordLoadedOwnership(projectName, projectPath, "model", model);
                }
            }

            // Actions second so connectors and agents can resolve their definitions.
            if (parseResult.Actions.Count > 0)
            {
                // The combined text is the project's actions followed by the original source of
                // every action already loaded, skipping route events, so one ParseActions call
                // sees the full set and the same text is what the config file keeps.
                var actionCode = string.Join(Environment.NewLine + Environment.NewLine,
                    parseResult.Actions.Select(e => e.Content)
                        .Concat(ActionHandler.SnapshotActions()
                            .Where(a => !a.IsRouteEvent && !string.IsNullOrWhiteSpace(a.OriginalCode))
                            .Select(a => a.OriginalCode!)));
                ActionHandler.ParseActions(actionCode);
                // UserActionCount is the handler's total of user actions after the parse, so the
                // summary total includes actions that were already loaded before this project.
                loaded += ActionHandler.UserActionCount;
                // Taken after the parse so it reflects what actually registered; route-event
                // actions and unnamed entries are left out.
                HashSet<string> loadedActions = ActionHandler.SnapshotActions()
                    .Where(a => !a.IsRouteEvent && !string.IsNullOrWhiteSpace(a.Name))
                    .Select(a => a.Name!)
                    .ToHashSet(StringComparer.Ordinal);
                // The report counts only declared actions whose exact name (case-sensitive
                // comparison) is now registered, so the report can be lower than the summary
                // total.
                loadReport.Entities.Actions = parseResult.Actions.Count(e => loadedActions.Contains(e.Name));

                // Persist the merged actions so they are restored on the next startup.
                File.WriteAllText(StationRuntime.ConfigPathActions, actionCode);

                // As with models, every declared action gets a ledger record, including any that
                // failed to register.
                foreach (LotEntity action in parseResult.Actions)
                {
                    RecordLoadedOwnership(projectName, projectPath, "action", action);
                }
            }

            // Routes/connectors reference the action + model definitions.
            foreach (LotEntity route in parseResult.Routes)
            {
                // Routes are added through reflection by type and method name, so a missing
                // handler or method comes back as a failed result and a warning rather than an
                // exception.
                CommandResult addResult = InvokeHandler("TalroTix.Routes", "RouteHandler", "AddRoute", route.Content);
                // Only a route that was added counts and gets a ledger record; a rejected one is
                // reported under the "Connector" label used in messages.
                if (addResult.Success)
                {
                    loaded++;
                    loadReport.Entities.Routes++;
                    RecordLoadedOwnership(projectName, projectPath, "route", route);
                }
                else
                {
                    warnings.Add($"Connector '{route.Name}': {addResult.Message}");
                }
            }

            // Then the agents that own connectors.
            string? agentDenial = parseResult.Agents.Count > 0 ? AgentCreationDenial() : null;
            // The denial is worked out once, and only when agents exist. If the requesting user
            // lacks agent creation rights, every agent is skipped with a warning and nothing of
            // the agents' is registered or recorded.
            foreach (LotEntity agent in parseResult.Agents)
            {
                if (agentDenial != null)
                {
                    warnings.Add($"⚠ [Agent] {agent.Name}: skipped — {agentDenial}.");
                    continue;
                }

                // Agents are added by a direct call, unlike routes, and are recorded under the
                // "agent" ownership type.
                CommandResult addResult = RouteHandler.AddAgent(agent.Content);
                if (addResult.Success)
                {
                    loaded++;
                    loadReport.Entities.Agents++;
                    RecordLoadedOwnership(projectName, projectPath, "agent", agent);
                }
                else
                {
                    // FirstError prefers the first non-blank error over the message, so the
                    // warning shows the most specific cause the handler gave.
                    warnings.Add($"Agent '{agent.Name}': {FirstError(addResult)}");
                }
            }

            // 5. Rules (optional)
            if (parseResult.Rules.Count > 0)
            {
                // All rule cells are merged in one call; the returned errors are kept as warnings
                // and do not abort the load.
                var ruleCode = string.Join(Environment.NewLine + Environment.NewLine,
                    parseResult.Rules.Select(e => e.Content));
                var ruleErrors = PermissionRules.MergeProjectRules(ruleCode);
                warnings.AddRange(ruleErrors);

                foreach (LotEntity rule in parseResult.Rules)
                {
                    // A rule gets a ledger record and a count only when it is now compiled and is
                    // not built-in, so rules that failed to compile and built-in names are never
                    // claimed by the project.
                    if (string.IsNullOrWhiteSpace(rule.Name)
                        || !PermissionRules.CompiledScripts.ContainsKey(rule.Name)
                        || PermissionRules.IsBuiltInRule(rule.Name))
                    {
                        continue;
                    }

                    RecordLoadedOwnership(projectName, projectPath, "rule", rule);
                    loadReport.Entities.Rules++;
                    loaded++;
                }
            }

            // Runs even when the project has no rules, because the teardown earlier may have
            // removed the previous project's rules and the rule file must reflect that.
            if (!PermissionRules.PersistCurrentRules())
            {
                warnings.Add("Warning: failed to persist permission rules to rules.lot; rule changes may not survive a broker restart.");
            }

            // 6. Python scripts
            foreach (LotEntity python in parseResult.PythonScripts)
            {
                // Added through reflection like routes; a failure becomes a warning naming the
                // script.
                CommandResult addResult = InvokeHandler("TalroTix.Python", "PythonExecutor", "AddPython", python.Content);
                if (addResult.Success)
                {
                    loaded++;
                    loadReport.Entities.Python++;
                    RecordLoadedOwnership(projectName, projectPath, "python", python);
                }
                else
                {
                    warnings.Add($"Python '{python.Name}': {addResult.Message}");
                }
            }

            // 6. Themes
            foreach (LotEntity theme in parseResult.Themes)
            {
                // Themes are added by a direct call; the count includes unnamed themes, but only
                // named ones get a ledger record.
                CommandResult addResult = ThemeHandler.AddTheme(theme.Content);
                if (addResult.Success)
                {
                    loaded++;
                    loadReport.Entities.Themes++;

                    // A blank `- name=` with tokens/objects opts the project into exclusive theme ownership.
                    if (!string.IsNullOrWhiteSpace(theme.Name))
                    {
                        // A named theme is recorded as owned by the project, so a later teardown
                        // removes it; an unnamed one has no ledger record and the teardown never
                        // removes it.
                        RecordLoadedOwnership(projectName, projectPath, "theme", theme);
                    }
                }
                else
                {
                    warnings.Add($"Theme '{theme.Name}': {addResult.Message}");
                }
            }

            // 6. Panels (Visus)
            foreach (LotEntity visu in parseResult.Panels)
            {
                // Panels are added through reflection and recorded under the "panel" ownership
                // type, the same key that NormalizeOwnershipType gives to "visu".
                CommandResult addResult = InvokeHandler("TalroTix.Visus", "VisusHandler", "AddVisu", visu.Content);
                if (addResult.Success)
                {
                    loaded++;
                    loadReport.Entities.Panels++;
                    RecordLoadedOwnership(projectName, projectPath, "panel", visu);
                }
                else
                {
                    warnings.Add($"Panel '{visu.Name}': {addResult.Message}");
                }
            }

            // Things go last and add their own errors to the shared warnings list; their loaded,
            // failed, template and root counts go into the Thing section of the report.
            LoadProjectThings(projectName, projectPath, parseResult, warnings, loadReport.Things);
            // Counts Thing names actually added, which can differ from the number of Thing cells
            // because one unit may add several Things.
            loaded += loadReport.Things.Loaded.Count;

            // ─── Register action event subscriptions ───
            RegisterAllActionsToEvents();

            // ─── Rebuild topic routing map and dependencies ───
            ScriptManager.RebuildTopicRoutingMap();
            // Runs after the routing map is rebuilt so topic registration sees every entity
            // registered above; then pending dependencies are processed and startup actions are
            // run if the broker is ready.
            ScriptManager.RegisterTopics();
            DependencyManager.ProcessPendingItems();
            RunStartupActionsIfBrokerReady();

            // ─── Everything loaded: claim the active project now, not up front. ───
            ActiveProject = projectName;
            // From here on the new project is active; everything before this point ran with
            // ActiveProject still naming the previous project, or null.
            ActiveProjectPath = projectPath;
            // Has to come after ActiveProject is set, because the rule and theme projections are
            // built for ActiveProject.
            RebuildOwnershipProjections();
            // A failed write leaves the in-memory ledger as it is and only adds a warning; the
            // load still succeeds.
            if (!PersistEntityOwnership())
            {
                warnings.Add("Warning: failed to persist entity ownership; project entities may not clear correctly after a broker restart.");
            }

            // Writes the name so that RestoreLastActiveProject can bring this project back on the
            // next start.
            if (!PersistActiveProjectState(projectName))
            {
                warnings.Add("Warning: failed to persist active project; the project may not re-activate after a broker restart.");
            }

            // Creates the git store for projects that arrived without one; it does nothing without
            // git installed or when the store exists.
            EnsureProjectGitStore(projectName, projectPath);

            // ─── Success ───
            string summaryMessage = $"Project '{projectName}' loaded: {loaded} entities loaded successfully.";
            // The count covers teardown failures, parse errors and per-entity failures together,
            // e.g. 2 teardown failures and 1 bad connector give " 3 error(s) occurred."
            if (warnings.Count > 0)
            {
                result.Warnings = warnings;
                summaryMessage += $" {warnings.Count} error(s) occurred.";
            }

            result.Success = true;
            // The message is not the plain summary: it is compact JSON with the summary under
            // "message", every loaded entity with its origin, per-category counts and the load
            // report.
            result.Message = BuildLoadedEntityManifestJson(projectName, summaryMessage, loadReport);

            // Publishing comes after all state changes, so subscribers see the new active project,
            // list, manifest, ownership and entity snapshot together.
            PublishProjectInfo(projectName);
            RefreshRetainedProjectsList();
            PublishProjectManifestTopic(projectName);
            PublishEntityOwnershipRetained();
            PublishEntitySnapshot();

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "LoadProject", result.Message, "Project: {ProjectName}", projectName);
        }
        catch (Exception ex)
        {
            // Any exception from a handler, file write or git call ends here as a failure.
            // ActiveProject is assigned only near the end of the try block, so an exception before
            // that point leaves it as it was.
            result.Success = false;
            result.Message = $"Error loading project '{projectName}': {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Removes only entities that the active project declared, while preserving stand-alone objects.
    /// </summary>
    public static CommandResult UnloadProject()
    {
        // Public form that discards the teardown failure list; RemoveProject calls the private
        // overload to read it.
        return UnloadProject(out _);
    }

    /// <summary>
    /// Clears the active project before tearing down its entities, so even a partial teardown
    /// leaves the broker in standalone mode, with the failures returned in teardownFailures.
    /// </summary>
    private static CommandResult UnloadProject(out List<string> teardownFailures)
    {
        CommandResult result = new CommandResult();
        // Starts empty so the early "no project" return and the exception path both hand back a
        // usable list.
        teardownFailures = new List<string>();

        // Fails rather than succeeding as a no-op, so the caller learns that nothing was unloaded.
        if (ActiveProject is null)
        {
            result.Success = false;
            result.Message = "No project is currently loaded.";
            return result;
        }

        // The name is kept because ActiveProject is cleared next and the teardown and topic
        // updates still need it.
        string unloadedProject = ActiveProject;
        ActiveProject = null;
        ActiveProjectPath = null;

        string? warning = null;
        // Deleting the state file stops the next broker start from bringing this project back; a
        // failure only becomes a warning.
        if (!PersistActiveProjectState(null))
        {
            warning = "Warning: failed to clear persisted active project; the project may re-activate after a broker restart.";
        }

        try
        {
            // Uses the overload that also clears all pending dependencies, and tears down by the
            // ledger of the unloaded name.
            ProjectTeardownResult entityTeardown = ClearProjectEntities(unloadedProject);
            teardownFailures = entityTeardown.Failures;
            // Persisted is false when either the rule file or the ledger could not be saved; the
            // two warnings are joined with a space.
            if (!entityTeardown.Persisted)
            {
                string rulesWarning = "Warning: failed to persist permission rules after unload; rule changes may not survive a broker restart.";
                warning = string.IsNullOrEmpty(warning) ? rulesWarning : warning + " " + rulesWarning;
            }
        }
        catch (Exception ex)
        {
            // An exception in teardown replaces any earlier warning text rather than being
            // appended to it; the unload still reports success.
            warning = "Warning: failed to clear project entities during unload: " + ex.Message;
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                "UnloadProject", "Failed to clear project entities during unload of '" + unloadedProject + "': " + ex.Message,
                "Error: {ErrorMessage}", ex.Message);
        }

        // Topics are updated after teardown, whether or not it succeeded, so the retained view
        // shows standalone mode.
        PublishActiveProjectRetained(null);
        RefreshRetainedProjectsList();
        // Republishes the unloaded project's manifest and status, whose "active" field is now
        // false.
        PublishProjectManifestTopic(unloadedProject);
        PublishEntityOwnershipRetained();

        result.Success = true;
        result.Message = $"Project '{unloadedProject}' unloaded. Broker is now in standalone mode.";

        // Teardown failures are not fatal: the project is unloaded either way, but the
        // entities it declared could not be stopped, so the operator is told to unload again.
        List<string> warnings = new List<string>();
        // Builds "1 project entity ... could not be stopped" or "3 project entities ..." by
        // choosing the ending from the count.
        if (teardownFailures.Count > 0)
        {
            string stillRunning = $"Warning: {teardownFailures.Count} project entit" +
                (teardownFailures.Count == 1 ? "y" : "ies") + " could not be stopped and are still running: " +
                string.Join("; ", teardownFailures) + ".";
            result.Message += " " + stillRunning;
            // Each failure also goes into Warnings as its own "Could not stop ..." line for
            // clients that read the list instead of the message.
            warnings.AddRange(teardownFailures.Select(failure => $"Could not stop {failure}"));
        }

        if (warning != null)
        {
            result.Message += " " + warning;
            warnings.Add(warning);
        }

        if (warnings.Count > 0)
        {
            result.Warnings = warnings;
        }

        return result;
    }

    /// <summary>
    /// Removes the rules that ActiveProject owns without unloading anything else, then retracts
    /// their retained topics; it reports success with a count, or a failure if persisting fails.
    /// </summary>
    public static CommandResult RemoveAllProjectRules()
    {
        CommandResult result = new CommandResult();

        try
        {
            // Copied and sorted before the clear, because the clear rebuilds the projection and
            // would empty this set.
            List<string> projectRuleNames = ProjectLoadedRuleNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
            // Uses the active-project overload with no failure list, so rules that could not be
            // removed do not turn the result into a failure; only a failed persist does.
            if (!ClearProjectLoadedRules())
            {
                result.Success = false;
                result.Message = "Failed to persist permission rules after removing project rules.";
                return result;
            }

            // Every captured name gets its retained rule topic cleared with an empty payload.
            foreach (string ruleName in projectRuleNames)
            {
                RetractSysTopic($"$SYS/Calrorel/Rules/{ruleName}");
            }

            result.Success = true;
            // The count is the number of names captured before the clear, e.g. 3 owned rules give
            // "Removed 3 project rule(s)."
            result.Message = projectRuleNames.Count == 0
                ? "No project-owned rules to remove."
                : $"Removed {projectRuleNames.Count} project rule(s).";
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "An unexpected error occurred while removing project rules.";
            result.Errors.Add(ex.Message);
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                "RemoveAllProjectRules", $"Failed to remove project-owned rules: {ex.Message}",
                "Error: {ErrorMessage}", ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Forgets persisted project ownership for an entity removed outside project-aware
    /// cleanup, so a later project unload cannot attempt to remove a missing leftover.
    /// </summary>
    public static void ForgetOwnedEntity(string type, string name)
    {
        // Blank input is ignored, so a caller can pass raw command values without checking them
        // first.
        if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // Only the name is trimmed; the type is passed on unchanged, so callers must give the
        // normalized ledger type such as "panel" or "rule".
        var normalizedName = name.Trim();
        // An entity with no ledger record was never project-owned, so there is nothing to forget
        // and nothing to publish.
        if (!EntityOwnershipStore.TryGet(type, normalizedName, out var previousOwner) || previousOwner is null)
        {
            return;
        }

        // The record is removed first and put back if the save fails, so memory and file stay in
        // agreement either way.
        EntityOwnershipStore.Remove(type, normalizedName);
        if (!PersistEntityOwnership())
        {
            EntityOwnershipStore.Set(type, normalizedName, previousOwner);
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                "ForgetOwnedEntity",
                $"Failed to persist entity ownership after removing '{type}:{normalizedName}'.",
                "Entity: {EntityName}", normalizedName);
            return;
        }

        // Projections and the retained ownership topic are updated only after a successful save.
        RebuildOwnershipProjections();
        PublishEntityOwnershipRetained();
    }

    /// <summary>
    /// Keeps the broker-wide project-rule inventory in step with the single ownership
    /// ledger. This compatibility wrapper forwards to generic entity ownership.
    /// </summary>
    public static void ForgetProjectOwnedRule(string ruleName)
    {
        // Rules use the shared ledger under the type key "rule".
        ForgetOwnedEntity("rule", ruleName);
    }

    /// <summary>
    /// Adds a project by accepting either a git URL, a local folder path, or a .zip upload.
    /// <para>
    /// Local folder: source must already contain valid .lotnb files.
    /// Zip: a .zip path on the broker host, or a base64-encoded zip after <c>zip64:</c> (used by MQTT clients or CLI).
    /// </para>
    /// </summary>
    public static CommandResult AddProject(string argument)
    {
        CommandResult result = new CommandResult();
        // Trimmed first, so a leading space does not create an empty source token.
        argument = argument?.Trim();
        if (string.IsNullOrEmpty(argument))
        {
            result.Success = false;
            result.Message = "Usage: -addProject <git-url|local-path|path.zip|zip64:...> [branch|name|load|name load]";
            return result;
        }

        try
        {
            // Splits into the first token and everything after it, so a folder path containing a
            // space cannot be given as one source; the rest is a branch, a name or "load"
            // depending on the mode.
            var parts = argument.Split(" ", 2, StringSplitOptions.RemoveEmptyEntries);
            string source = parts[0];
            string? tail = parts.Length > 1 ? parts[1] : null;

            // ZIP64-inline: `-addProject zip64:<base64>` where argument starts with "zip64:".
            if (argument.StartsWith("zip64:", StringComparison.OrdinalIgnoreCase))
            {
                // The whole argument goes to the splitter, because base64 spread across several
                // space-separated tokens has to be rejoined before the name or "load" tail can be
                // found.
                if (!TrySplitZip64PayloadAndTail(argument, out string zip64Payload, out string? zip64Tail))
                {
                    result.Success = false;
                    result.Message = "Invalid zip64: argument.";
                    return result;
                }

                // A zip64 import may set a name, replace an existing folder and auto-load, all
                // handled by the shared zip path.
                return AddProjectFromZipFileOrBase64(null, zip64Payload, zip64Tail, result);
            }

            // Zip file on disk with optional project name / load suffix.
            if (File.Exists(source) && source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // Only a file that exists and ends in ".zip" (any case) is treated as an archive;
                // a missing .zip path falls through to the folder check and fails there.
                return AddProjectFromZipFileOrBase64(source, null, tail, result);
            }

            // Git URL detection: contains "://" or starts with "git@" or ends with ".git".
            bool isGitUrl = source.Contains("://") || source.EndsWith(".git", StringComparison.Ordinal) ||
                            source.StartsWith("git@", StringComparison.Ordinal);

            // The name and path are set in both branches below; the git branch derives the name
            // from the URL, the folder branch from the source folder name.
            string projectName;
            string projectPath;

            if (isGitUrl)
            {
                // Git clone mode.
                projectName = ExtractProjectNameFromUrl(source);
                // The derived name is validated because it becomes a folder name directly under
                // the projects root.
                if (!TryValidateProjectName(projectName, out var nameError))
                {
                    result.Success = false;
                    result.Message = nameError;
                    return result;
                }
                projectPath = Path.Combine(ProjectsRoot!, projectName);

                // An existing folder is never overwritten by a clone, whether or not it is loaded.
                if (Directory.Exists(projectPath))
                {
                    result.Success = false;
                    result.Message = $"Project '{projectName}' already exists. Remove it first or use a different name.";
                    return result;
                }

                // Check git is installed.
                if (!GitHelper.IsGitInstalled())
                {
                    result.Success = false;
                    result.Message = "Git is not installed. Install git to clone projects.";
                    return result;
                }

                // Clone (work tree + git store); surface git's error output on failure.
                var context = new ProjectGitContext(projectName, projectPath);
                // The tail, if any, is passed to Clone along with the URL and context; git's error
                // text is surfaced when the clone fails.
                var cloneResult = GitHelper.Clone(source, context, tail);
                if (!cloneResult.Success)
                {
                    // Both the partial work tree and the partial store are deleted, so a retry
                    // with the same URL does not hit "already exists".
                    RemoveFailedClone(projectPath, context.GitDir);
                    result.Success = false;
                    result.Message = "Git clone failed: " + cloneResult.Error;
                    return result;
                }
            }
            else
            {
                // Local folder copy mode.
                if (!Directory.Exists(source))
                {
                    result.Success = false;
                    result.Message = $"Local path not found: {source}";
                    return result;
                }

                // Full paths are compared so relative forms such as ".." cannot slip past the
                // check.
                string sourceFull = Path.GetFullPath(source);
                string projectsRootFull = Path.GetFullPath(ProjectsRoot!);
                // Refuses a source that is the projects root or one of its ancestors. Example:
                // source "C:\data" and root "C:\data\projects": the root starts with "C:\data\",
                // so the import is refused.
                if (projectsRootFull.StartsWith(sourceFull + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals(sourceFull, projectsRootFull, StringComparison.OrdinalIgnoreCase))
                {
                    result.Success = false;
                    result.Message = "Cannot import the broker data directory (or its parent) as a project — the source path contains the projects directory. Use a dedicated project folder outside the broker data root.";
                    return result;
                }

                // The project takes the source folder's own name, so importing "D:\work\Demo"
                // creates "Demo".
                projectName = new DirectoryInfo(source).Name;
                projectPath = Path.Combine(ProjectsRoot!, projectName);

                // Like the clone path, an existing project folder is never merged into.
                if (Directory.Exists(projectPath))
                {
                    result.Success = false;
                    result.Message = $"Project '{projectName}' already exists. Remove it first.";
                    return result;
                }

                // Copies with .git entries skipped, so the new work tree never carries a git
                // folder; EnsureProjectGitStore then creates a separate store.
                CopyDirectory(source, projectPath, true);
                EnsureProjectGitStore(projectName, projectPath);
            }

            result.Success = true;
            // On success the message is the bare project name, which callers can pass straight to
            // LoadProject.
            result.Message = projectName;

            // Adding does not load; it only updates the retained list and publishes the new
            // project's manifest.
            RefreshRetainedProjectsList();
            PublishProjectManifestTopic(projectName);
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error adding project: {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Reads the text after a zip source. "load" gives auto-load, "Demo load" gives name Demo plus
    /// auto-load, "\"My Proj\" load" gives "My Proj" plus auto-load, and any other text is taken as
    /// the name.
    /// </summary>
    private static void ParseZipTail(string? tail, out string? explicitName, out bool autoLoad)
    {
        explicitName = null;
        autoLoad = false;

        if (string.IsNullOrWhiteSpace(tail))
        {
            return;
        }

        string trimmed = tail.Trim();
        // Checked before unquoting, so a bare load token never becomes a project named "load".
        if (trimmed.Equals("load", StringComparison.OrdinalIgnoreCase))
        {
            autoLoad = true;
            return;
        }

        // `<name> load` — optional mode token after a sanitized project folder name.
        if (trimmed.EndsWith(" load", StringComparison.OrdinalIgnoreCase))
        {
            autoLoad = true;
            // Drops the last five characters, which are the space plus "load", then trims and
            // unquotes what remains as the name.
            string part = UnquoteProjectName(trimmed[..^5].Trim());
            if (part.Length > 0)
            {
                explicitName = part;
            }
            return;
        }

        // A quoted single word equal to "load" also means auto-load, so "\"load\"" cannot name a
        // project either.
        string singleWord = UnquoteProjectName(trimmed);
        if (singleWord.Equals("load", StringComparison.OrdinalIgnoreCase))
        {
            autoLoad = true;
            return;
        }

        // Whatever remains is the name, spaces included, e.g. "My Project" stays one name.
        explicitName = singleWord;
    }

    /// <summary>Strips a single layer of matching paired quotes from a project-name argument.</summary>
    private static string UnquoteProjectName(string name)
    {
        // Only one layer of matching quotes is removed: "'Demo'" becomes "Demo", while "'Demo\""
        // and "\"\"x\"\"" keep their outer characters as they are.
        if (name.Length >= 2
            && ((name[0] == '"' && name[^1] == '"') || (name[0] == '\'' && name[^1] == '\'')))
        {
            return name[1..^1].Trim();
        }
        return name;
    }

    /// <summary>
    /// Unlike TryValidateProjectName, this rewrites bad characters instead of rejecting them,
    /// because zip folder names and file stems are not typed by the operator.
    /// </summary>
    private static bool TrySanitizeProjectFolderName(string name, out string? sanitized, out string? error)
    {
        sanitized = null;
        error = null;

        // Each character invalid in a file name on this platform becomes '_'; '/' is in that set
        // everywhere, so "a/b" becomes "a_b", and on Windows "a:b" also becomes "a_b".
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }

        name = name.Trim();
        // After trimming, the empty name and the dot names are still rejected, because they would
        // address the root or its parent.
        if (name.Length == 0 || name == "." || name == "..")
        {
            error = "Invalid project name.";
            return false;
        }

        // The git store folder name cannot be used as a project folder.
        if (IsReservedProjectDirectory(name))
        {
            error = $"'{GitStoresDirectoryName}' is a reserved name.";
            return false;
        }

        sanitized = name;
        return true;
    }

    /// <summary>True when all entries live under a single top-level folder.</summary>
    private static bool TryGetSingleRootFolder(ZipArchive archive, out string rootName)
    {
        // Returns true only when every entry, file or folder, starts with the same first path
        // segment (compared case-insensitively), e.g. "Demo/" and "Demo/a.lotnb" give root "Demo".
        rootName = string.Empty;
        string? root = null;

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            bool isDirectory = IsZipDirectoryEntry(entry);
            // Backslashes become slashes and the trailing slash is dropped, so "Demo\\sub\\" and
            // "Demo/sub/" compare alike.
            string fullName = entry.FullName.Replace('\\', '/').TrimEnd('/');
            if (string.IsNullOrEmpty(fullName))
            {
                continue;
            }

            int slash = fullName.IndexOf('/');
            // A file with no slash sits at the archive root, so the zip holds the project contents
            // directly and there is no folder to strip.
            if (slash < 0 && !isDirectory)
            {
                // Top-level file (project.lotnb) when zip root is the project contents.
                return false;
            }

            // For a folder entry without a slash, such as "Demo" after trimming, the whole name is
            // the root segment.
            string first = slash < 0 ? fullName : fullName[..slash];
            if (root is null)
            {
                root = first;
            }
            else if (!root.Equals(first, StringComparison.OrdinalIgnoreCase))
            {
                // Two different first segments, e.g. "A/x" and "B/y", mean there is no single
                // root.
                return false;
            }
        }

        // An archive with no usable entries has no root.
        if (string.IsNullOrEmpty(root))
        {
            return false;
        }

        rootName = root;
        return true;
    }

    private static bool IsZipDirectoryEntry(ZipArchiveEntry entry)
    {
        // ZipArchiveEntry.Name is the part after the last slash, so it is empty only for names
        // ending in '/', such as "Demo/sub/".
        return string.IsNullOrEmpty(entry.Name) && entry.FullName.Length > 0;
    }

    /// <summary>
    /// Picks the folder name in priority order: an explicit name, then the archive's single root
    /// folder, then the zip file's stem, then an "import-" timestamp name. It also returns the root
    /// to strip from entry paths.
    /// </summary>
    private static bool TryResolveZipProjectName(
        ZipArchive archive,
        string? explicitName,
        string zipPathForStem,
        out string? projectName,
        out string? stripPrefix,
        out string? error)
    {
        stripPrefix = null;
        error = null;
        projectName = null;

        // Worked out even when an explicit name is given, because the single root still has to be
        // stripped under the new name.
        bool singleRoot = TryGetSingleRootFolder(archive, out string root);

        if (!string.IsNullOrWhiteSpace(explicitName))
        {
            // The explicit name is sanitized rather than validated, so "My/Proj" becomes "My_Proj"
            // instead of being refused.
            if (!TrySanitizeProjectFolderName(explicitName.Trim(), out projectName, out error))
            {
                return false;
            }

            // An explicit name still strips a single root, so "Demo/a.lotnb" extracted as
            // "Renamed" lands at "Renamed/a.lotnb".
            stripPrefix = singleRoot ? root : null;
            return true;
        }

        if (singleRoot)
        {
            if (!TrySanitizeProjectFolderName(root, out projectName, out error))
            {
                return false;
            }

            // The root folder both names the project and is removed from entry paths, so its
            // contents land directly in the project folder.
            stripPrefix = root;
            return true;
        }

        // Reached only when the archive has files at its root or several roots; the zip file name
        // then supplies the project name.
        string stem = Path.GetFileNameWithoutExtension(zipPathForStem);
        // Zips decoded from zip64 payloads are written under a "cf-addproj-" temp name, which must
        // not become the project name, so a UTC "import-" name with a 14-digit yyyyMMddHHmmss
        // stamp is used instead.
        if (string.IsNullOrEmpty(stem) || stem.StartsWith("cf-addproj-", StringComparison.Ordinal))
        {
            stem = "import-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        if (!TrySanitizeProjectFolderName(stem, out projectName, out error))
        {
            return false;
        }

        stripPrefix = null;
        return true;
    }

    private static void ExtractZipArchiveSafely(ZipArchive archive, string destDir, string? stripPrefix)
    {
        // The trailing separator makes the prefix test exact: without it, "/p/Demo2/x" would pass
        // a check for "/p/Demo".
        string destFull = Path.GetFullPath(destDir);
        if (!destFull.EndsWith(Path.DirectorySeparatorChar))
        {
            destFull += Path.DirectorySeparatorChar;
        }

        long total = 0;
        int entryCount = 0;
        // The root gets one trailing slash, e.g. "Demo" becomes "Demo/", so "Demo2/x" does not
        // match as a prefix.
        string? stripBase = stripPrefix is null ? null : stripPrefix.TrimEnd('/') + '/';

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Every entry counts towards the limit, including ones skipped below, so the check
            // stops iteration over a huge entry list early.
            entryCount++;
            if (entryCount > MaxZipEntries)
            {
                throw new InvalidOperationException($"Zip contains too many entries (max {MaxZipEntries}).");
            }

            bool isDirectory = IsZipDirectoryEntry(entry);
            string name = entry.FullName.Replace('\\', '/').TrimEnd('/');

            if (stripBase is not null)
            {
                // The root folder's own entry maps to the destination itself and is skipped.
                if (isDirectory && name.Equals(stripBase.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Entries outside the stripped root are skipped without error.
                if (!name.StartsWith(stripBase, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Example: "Demo/models/a.lotnb" with stripBase "Demo/" becomes "models/a.lotnb".
                name = name[stripBase.Length..];
            }

            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            // Any ".." in the path, even inside a name such as "notes..txt", aborts the whole
            // import with an exception.
            if (name.Contains("..", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Zip entry path is not allowed.");
            }

            name = name.Replace('/', Path.DirectorySeparatorChar);
            // The resolved full path is what gets compared, so drive-rooted or otherwise absolute
            // entry names that Path.Combine lets take over still fail the check that follows.
            string combined = Path.GetFullPath(Path.Combine(destFull.TrimEnd(Path.DirectorySeparatorChar), name));

            // The comparison ignores case on Windows and is case-sensitive elsewhere, matching
            // PathInternal.
            if (!combined.StartsWith(destFull, PathInternal.PathComparison))
            {
                throw new InvalidOperationException("Zip entry escapes destination directory.");
            }

            if (isDirectory)
            {
                // A .git/ directory entry would reintroduce the in-tree store this import segregates.
                string[] segments = name.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
                // A directory entry with any ".git" segment, in any case, is not created; other
                // directory entries are created even when empty.
                if (!segments.Any(seg => seg.Equals(".git", StringComparison.OrdinalIgnoreCase)))
                {
                    Directory.CreateDirectory(combined);
                }
                continue;
            }

            // Adds each file entry's declared uncompressed Length, and throws once the running
            // total passes 268,435,456 bytes; directory entries do not count.
            total += entry.Length;
            if (total > MaxZipUncompressedBytes)
            {
                throw new InvalidOperationException($"Uncompressed zip data exceeds {MaxZipUncompressedBytes / (1024 * 1024)} MB.");
            }

            // Parent folders are created for files whose directory has no entry of its own in the
            // archive.
            string? parent = Path.GetDirectoryName(combined);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // Overwrite is allowed, so a later entry with the same path replaces an earlier one.
            entry.ExtractToFile(combined, overwrite: true);
        }
    }

    /// <summary>
    /// Finds where the base64 ends and the name or "load" tail begins. It returns false only for a
    /// missing prefix or an empty remainder; otherwise it returns true, with the whole remainder as
    /// the payload when no complete zip turns up.
    /// </summary>
    private static bool TrySplitZip64PayloadAndTail(string fullArgument, out string base64Payload, out string? tail)
    {
        base64Payload = string.Empty;
        tail = null;

        if (!fullArgument.StartsWith("zip64:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The prefix is removed using its fixed length, so "ZIP64:" in any case is handled the
        // same way.
        string afterPrefix = fullArgument["zip64:".Length..].TrimStart();
        if (afterPrefix.Length == 0)
        {
            return false;
        }

        // A null separator array splits on any whitespace, and empty entries are dropped.
        string[] tokens = afterPrefix.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

        // Grow the base64 token prefix until the decoded bytes look like a complete ZIP.
        // MQTT messages are not line-delimited; the publisher may split the payload where it likes.
        for (int take = 1; take <= tokens.Length; take++)
        {
            // Candidates grow one token at a time: tokens "<p1> <p2> Demo load" try "<p1>", then
            // "<p1> <p2>", and so on until one decodes to a complete zip.
            string candidate = string.Join(" ", tokens.Take(take));
            // A candidate is accepted when it decodes, starts with the PK signature bytes and has
            // an end-of-central-directory record, so a prefix that stops before the end of the zip
            // is rejected.
            if (TryDecodeZip64Base64(candidate, out byte[] raw, out _)
                && raw.Length >= 4
                && raw[0] == 0x50
                && raw[1] == 0x4b
                && ZipBytesHaveEndOfCentralDirectory(raw))
            {
                // The payload keeps its joining spaces; TryDecodeZip64Base64 strips whitespace
                // before decoding.
                base64Payload = candidate;
                // Tokens after the accepted prefix form the tail, e.g. "Demo load"; nothing left
                // means no tail.
                tail = take < tokens.Length ? string.Join(" ", tokens.Skip(take)) : null;
                return true;
            }
        }

        // No valid ZIP yet — fall back so TryDecodeZip64Base64 can report a clear error.
        base64Payload = afterPrefix;
        // In the fallback the tail is dropped, and the whole remainder goes to decoding, whose
        // error message then describes the problem.
        tail = null;
        return true;
    }

    /// <summary>
    /// Decodes standard base64, then falls back to the URL-safe alphabet with padding restored; on
    /// failure it returns false with an operator-facing explanation in error.
    /// </summary>
    private static bool TryDecodeZip64Base64(string zipBase64, out byte[] raw, out string? error)
    {
        raw = Array.Empty<byte>();
        error = null;

        if (string.IsNullOrEmpty(zipBase64))
        {
            error = "zip64: payload is empty.";
            return false;
        }

        // Remove embedded whitespace the transport may have inserted or that line-oriented tools produce.
        var filtered = new StringBuilder(zipBase64.Length);
        // All whitespace is removed, including spaces left by the token rejoin and line breaks
        // from wrapped output.
        foreach (char c in zipBase64)
        {
            if (!char.IsWhiteSpace(c))
            {
                filtered.Append(c);
            }
        }

        string normalized = filtered.ToString();

        // Standard base64: +,/ and = padding (required when length % 4 != 0).
        try
        {
            // Tried first, with whitespace already gone; Convert.FromBase64String throws
            // FormatException on bad length or characters.
            raw = Convert.FromBase64String(normalized);
            return true;
        }
        catch (FormatException)
        {
            // Try URL-safe alphabet and missing padding (common from web clients).
        }

        try
        {
            // '-' and '_' map back to '+' and '/', the URL-safe alphabet's substitutes.
            string urlSafe = normalized.Replace('-', '+').Replace('_', '/');
            // Missing padding is restored from the length mod 4: 2 adds "==", 3 adds "=", 0 needs
            // nothing, and 1 cannot occur in valid base64.
            int rem = urlSafe.Length % 4;
            if (rem == 2)
            {
                urlSafe += "==";
            }
            else if (rem == 3)
            {
                urlSafe += "=";
            }
            else if (rem == 1)
            {
                // A remainder of 1 means a character was lost, most likely through truncation, so
                // decoding is not attempted.
                error = "Invalid base64 data after zip64:. Length suggests a truncated payload — MQTT commands split on spaces; ensure the entire base64 is one token or precedes ' -requestId ' / ' -requestUser '.";
                return false;
            }

            raw = Convert.FromBase64String(urlSafe);
            return true;
        }
        catch (FormatException)
        {
            error = "Invalid base64 data after zip64:. Common causes: (1) spaces or line breaks inside the string — remove them or rely on the broker to rejoin segments before ' -requestId ' / ' -requestUser '; (2) '+' turned into spaces by URL decoding — use raw base64 or %2B for '+'; (3) truncated publish (exceeds MQTT max packet).";
            return false;
        }
    }

    /// <summary>Cheap end-of-zip check: looks for the end-of-central-directory signature near the end.</summary>
    private static bool ZipBytesHaveEndOfCentralDirectory(ReadOnlySpan<byte> zipBytes)
    {
        // 22 bytes is the fixed size of the end-of-central-directory record in the ZIP format, so
        // anything shorter cannot be complete.
        if (zipBytes.Length < 22)
        {
            return false;
        }

        // The record is followed by a comment of at most 65,535 bytes, so it must start within the
        // last 22 + 65,535 = 65,557 bytes.
        int scanStart = Math.Max(0, zipBytes.Length - 65557);
        // Scans backwards from the last position where a 22-byte record fits; for a 1,000-byte
        // buffer that is index 978 down to 0.
        for (int i = zipBytes.Length - 22; i >= scanStart; i--)
        {
            // Matches the four-byte end-of-central-directory signature; the rest of the record is
            // not checked.
            if (zipBytes[i] == 0x50 && zipBytes[i + 1] == 0x4b && zipBytes[i + 2] == 0x05 && zipBytes[i + 3] == 0x06)
            {
                return true;
            }
        }

        return false;
    }

    private static CommandResult AddProjectFromZipFileOrBase64(
        string? zipPath,
        string? zipBase64,
        string? tail,
        CommandResult result)
    {
        // The tail is parsed once up front, so both the file and base64 forms share the same name
        // and "load" handling.
        ParseZipTail(tail, out string? explicitName, out bool autoLoad);
        string? tempZip = null;

        try
        {
            // A base64 payload is decoded and written to a temp zip, so the rest of the method
            // only ever works with a file path.
            if (!string.IsNullOrEmpty(zipBase64))
            {
                if (!TryDecodeZip64Base64(zipBase64, out byte[] raw, out string? decodeError))
                {
                    result.Success = false;
                    result.Message = decodeError ?? "Invalid base64 data after zip64:.";
                    return result;
                }

                // The first two bytes must be the PK signature; other decoded data is refused
                // before anything touches the disk.
                if (raw.Length < 4 || raw[0] != 0x50 || raw[1] != 0x4b)
                {
                    result.Success = false;
                    result.Message = "zip64: payload does not look like a ZIP file (expected PK header).";
                    return result;
                }

                // An incomplete archive is refused here with a size-specific message, before
                // ZipFile.OpenRead could fail on it with a less clear error.
                if (!ZipBytesHaveEndOfCentralDirectory(raw))
                {
                    result.Success = false;
                    result.Message = $"zip64: decoded {raw.Length:N0} bytes, but the ZIP is incomplete (missing end-of-central-directory). " +
                        "This almost always means the MQTT message was truncated: increase the broker and client **maximum packet size** (e.g. Mosquitto `message_size_limit`, MQTTnet limits), or import using a **file path** on the broker host (`-addProject C:\\\\path\\\\to\\\\project.zip`) instead of zip64.";
                    return result;
                }

                // The "cf-addproj-" prefix is what TryResolveZipProjectName looks for, so this
                // temp name is never used as the project name.
                string tempName = "cf-addproj-" + Guid.NewGuid().ToString("N") + ".zip";
                tempZip = Path.Combine(Path.GetTempPath(), tempName);
                File.WriteAllBytes(tempZip, raw);
                zipPath = tempZip;
            }

            // For the file form the path was checked by the caller, but it is checked again here
            // because the file can vanish in between.
            if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath))
            {
                result.Success = false;
                result.Message = "Zip file not found.";
                return result;
            }

            bool replaceExisting = false;
            string? projectName = null;
            string? projectPath = null;
            try
            {
                // The archive stays open for naming and extraction and is disposed when this inner
                // try ends, before git setup or loading start.
                using var archive = ZipFile.OpenRead(zipPath);
                if (!TryResolveZipProjectName(archive, explicitName, zipPath,
                        out string? resolvedName, out string? stripPrefix, out string? zipNameError))
                {
                    result.Success = false;
                    result.Message = zipNameError ?? "Could not determine project name from zip.";
                    return result;
                }

                // The resolver returns a sanitized name, so it is used without
                // TryValidateProjectName.
                projectName = resolvedName!;
                projectPath = Path.Combine(ProjectsRoot!, projectName);

                // Replacing is allowed only when an explicit name was given and that folder
                // exists, e.g. "zip64:... Demo" over an existing Demo. Without an explicit name an
                // existing folder is refused.
                replaceExisting = Directory.Exists(projectPath) && !string.IsNullOrWhiteSpace(explicitName);
                if (Directory.Exists(projectPath) && !replaceExisting)
                {
                    result.Success = false;
                    result.Message = $"Project '{projectName}' already exists. Remove it first or use a different name.";
                    return result;
                }

                if (!replaceExisting)
                {
                    // A new project extracts straight into its folder; it is created here so the
                    // catch below can delete it if extraction fails.
                    Directory.CreateDirectory(projectPath);
                }

                // Extract over a temp folder (or an empty new dir) so a hostile archive never deletes live files first.
                string stagingPath = replaceExisting
                    ? Path.Combine(Path.GetTempPath(), "cf-proj-update-" + Guid.NewGuid().ToString("N"))
                    : projectPath;
                // A replacement extracts into a fresh temp folder first, so the existing work tree
                // is cleared only after the whole archive has passed the extraction checks.
                if (replaceExisting)
                {
                    Directory.CreateDirectory(stagingPath);
                }

                try
                {
                    if (replaceExisting)
                    {
                        // The order matters: extract to staging, then clear the work tree (keeping
                        // any .git folder), then copy staging in without .git entries.
                        ExtractZipArchiveSafely(archive, stagingPath, stripPrefix);
                        ClearProjectWorkTree(projectPath);
                        CopyDirectory(stagingPath, projectPath, true);
                    }
                    else
                    {
                        ExtractZipArchiveSafely(archive, projectPath, stripPrefix);
                    }
                }
                catch
                {
                    // Only a folder created by this call is deleted on failure; a replaced project
                    // keeps whatever state the failed step left.
                    if (!replaceExisting && Directory.Exists(projectPath))
                    {
                        try { Directory.Delete(projectPath, true); } catch { /* best effort */ }
                    }
                    // Rethrown so the outer catch turns it into a failed result with the exception
                    // message.
                    throw;
                }
                finally
                {
                    // The staging folder is deleted whether or not the copy succeeded.
                    if (replaceExisting && Directory.Exists(stagingPath))
                    {
                        try { Directory.Delete(stagingPath, true); } catch { /* best effort */ }
                    }
                }
            }
            catch (InvalidDataException ex) when (ex.Message.Contains("Central Directory", StringComparison.OrdinalIgnoreCase)
                                                  || ex.Message.Contains("End of Central Directory", StringComparison.OrdinalIgnoreCase))
            {
                // Damaged-archive errors whose message mentions the central directory get a
                // specific explanation and are returned before git or loading run.
                result.Success = false;
                result.Message = "The ZIP file is damaged or was cut off (incomplete download / MQTT payload too large for broker or client). " +
                    "Increase max MQTT packet size on broker and client, or use `-addProject <path-to-zip-on-server>`. Detail: " + ex.Message;
                return result;
            }

            // Runs for both new and replaced projects; a replaced project that already has a store
            // keeps it.
            EnsureProjectGitStore(projectName!, projectPath!);

            // With "load" the project is loaded at once; LoadProject validates the name and then
            // tears down the current active project.
            if (autoLoad)
            {
                // The extracted folder is kept even if loading fails; only the result reports
                // failure, together with the load errors.
                CommandResult loadResult = LoadProject(projectName!);
                if (!loadResult.Success)
                {
                    result.Success = false;
                    result.Message = $"Project '{projectName}' was extracted but loading failed: {loadResult.Message}";
                    if (loadResult.Errors is not null)
                    {
                        result.Errors.AddRange(loadResult.Errors);
                    }
                    return result;
                }

                result.Success = true;
                // The load's JSON manifest is rebuilt with "added and loaded" wording, and its
                // load report is kept.
                result.Message = RelabelLoadedManifestAsAdded(loadResult.Message, projectName!);
                result.Warnings = loadResult.Warnings;
                return result;
            }

            result.Success = true;
            // Without auto-load the message is the bare project name, as in AddProject's other
            // modes.
            result.Message = projectName;
            RefreshRetainedProjectsList();
            PublishProjectManifestTopic(projectName!);
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error adding project from zip: {ex.Message}";
            result.Errors.Add(ex.Message);
            return result;
        }
        finally
        {
            // The decoded temp zip is deleted on every exit path, including early returns, because
            // this finally wraps them all.
            if (tempZip is not null)
            {
                try
                {
                    if (File.Exists(tempZip))
                    {
                        File.Delete(tempZip);
                    }
                }
                catch
                {
                    // Best-effort temp cleanup.
                }
            }
        }
    }

    /// <summary>
    /// Removes a project from the projects directory.
    /// </summary>
    public static CommandResult RemoveProject(string projectName)
    {
        CommandResult result = new CommandResult();

        // Trimmed and validated exactly as in LoadProject, so the folder removed can only be a
        // direct child of the projects root.
        projectName = projectName?.Trim();
        if (string.IsNullOrEmpty(projectName))
        {
            result.Success = false;
            result.Message = "Project name is required.";
            return result;
        }

        if (!TryValidateProjectName(projectName, out var validationError))
        {
            result.Success = false;
            result.Message = validationError;
            return result;
        }

        try
        {
            string projectPath = Path.Combine(ProjectsRoot!, projectName);
            if (!Directory.Exists(projectPath))
            {
                result.Success = false;
                result.Message = $"Project '{projectName}' not found.";
                return result;
            }

            // Removing a project that still owns loaded entities is a remove+unload: stop
            // what it loaded before folding away its work tree, so no entity survives the
            // project that declared it. If teardown cannot stop everything the project owns,
            // the loaded entities keep the work tree alive and the removal is refused.
            if (string.Equals(ActiveProject, projectName, StringComparison.OrdinalIgnoreCase))
            {
                // Unloading clears ActiveProject even when teardown fails, so a refused removal
                // still leaves the broker standalone.
                CommandResult unloadResult = UnloadProject(out List<string> stillRunning);
                // Any entity still running blocks removal and keeps the folder, so the operator
                // can retry the unload later.
                if (stillRunning.Count > 0)
                {
                    result.Success = false;
                    result.Message = $"Project '{projectName}' was unloaded but not removed: some of its entities could not be stopped and are still running: " + string.Join("; ", stillRunning) + ".";
                    result.Errors = stillRunning.Select(failure => $"Could not stop {failure}").ToList();
                    if (unloadResult.Warnings is not null)
                    {
                        result.Warnings = unloadResult.Warnings;
                    }
                    // The list is refreshed so it shows the project as no longer active even
                    // though removal was refused.
                    RefreshRetainedProjectsList();
                    return result;
                }
            }
            else if (EntityOwnershipStore.OwnedBy(projectName).Any())
            {
                // The project owns leftover loaded entities but is not active — e.g. its
                // earlier unload could not stop everything. Take over and run teardown now,
                // deliberately without clearing pending dependencies: a later load of the
                // same project that re-parks them would deadlock behind a broker-wide clear
                // (pending items are keyed by name, not owning project).
                ProjectTeardownResult entityTeardown = ClearProjectEntities(projectName,
                    clearPendingDependencies: false);
                // Republished because the teardown changed the project's ledger entries, and with
                // them the manifest.
                PublishProjectManifestTopic(projectName);

                // Removal is refused while any owned entity is still running; the entities removed
                // before the failure stay removed.
                if (entityTeardown.Failures.Count > 0)
                {
                    result.Success = false;
                    result.Message = $"Project '{projectName}' was not removed: some of its entities could not be stopped and are still running: " + string.Join("; ", entityTeardown.Failures) + ".";
                    result.Errors = entityTeardown.Failures.Select(failure => $"Could not stop {failure}").ToList();
                    if (!entityTeardown.Persisted)
                    {
                        result.Warnings = new List<string> { "Warning: failed to persist permission rules or ownership after the teardown retry." };
                    }
                    RefreshRetainedProjectsList();
                    return result;
                }
            }

            // The work tree is deleted before the git store, so a failure here leaves the store in
            // place and the project still listed.
            Directory.Delete(projectPath, recursive: true);

            // Also remove the paired git-store (it lives outside the working tree).
            string storePath = GetGitStorePath(projectName);
            // A project without a store is still removed; the store is deleted only if its folder
            // exists.
            if (Directory.Exists(storePath))
            {
                Directory.Delete(storePath, recursive: true);
            }

            // Publishing empty retained payloads deletes the project's retained status and
            // manifest, so subscribers no longer see it.
            ClearRetainedProjectTopic($"$SYS/Calrorel/Projects/{projectName}/status");
            ClearRetainedProjectTopic($"$SYS/Calrorel/Projects/{projectName}/manifest");
            // Drops any ledger records still naming the project, so no entry points at a deleted
            // folder.
            EntityOwnershipStore.RemoveProject(projectName);
            PersistEntityOwnership();
            PublishEntityOwnershipRetained();

            result.Success = true;
            // The bare name is the success message, matching AddProject's result.
            result.Message = $"{projectName}";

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
    /// Duplicates an existing project's directory under a new name.
    /// </summary>
    public static CommandResult DuplicateProject(string argument)
    {
        CommandResult result = new CommandResult();
        argument = argument?.Trim();
        if (string.IsNullOrEmpty(argument))
        {
            result.Success = false;
            result.Message = "Usage: -duplicateProject <source-name> <new-name>";
            return result;
        }

        try
        {
            // Splits at the first space: "Demo My Copy" copies "Demo" to "My Copy", so the new
            // name may contain spaces but the source cannot.
            var parts = argument.Split(" ", 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                result.Success = false;
                result.Message = "Usage: -duplicateProject <source-name> <new-name>";
                return result;
            }

            string sourceName = parts[0];
            string newName = parts[1];

            // Both names are validated, so the copy cannot escape the projects root or take the
            // reserved store name.
            if (!TryValidateProjectName(sourceName, out var sourceError))
            {
                result.Success = false;
                result.Message = sourceError;
                return result;
            }

            if (!TryValidateProjectName(newName, out var newNameError))
            {
                result.Success = false;
                result.Message = newNameError;
                return result;
            }

            string sourcePath = Path.Combine(ProjectsRoot!, sourceName);
            string destPath = Path.Combine(ProjectsRoot!, newName);

            if (!Directory.Exists(sourcePath))
            {
                result.Success = false;
                result.Message = $"Source project '{sourceName}' not found.";
                return result;
            }

            if (Directory.Exists(destPath))
            {
                result.Success = false;
                result.Message = $"Project '{newName}' already exists.";
                return result;
            }

            // The copy skips .git entries; the source's store lives in the reserved store folder
            // and is not copied.
            CopyDirectory(sourcePath, destPath, true);
            // Each project owns an independent git history, so the duplicate gets its own
            // internal git at its own path — it does not inherit the source's store.
            EnsureProjectGitStore(newName, destPath);

            result.Success = true;
            result.Message = $"Duplicated '{sourceName}' as '{newName}'.";

            // The duplicate is not loaded; only the list and its own manifest are published.
            RefreshRetainedProjectsList();
            PublishProjectManifestTopic(newName);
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
    /// Lists the projects available in the projects directory.
    /// </summary>
    public static CommandResult ListProjects()
    {
        CommandResult result = new CommandResult();

        try
        {
            // The same JSON is both returned and published, so a caller and the retained topic see
            // one answer.
            string json = BuildProjectsListJson();
            try
            {
                // A publish failure does not fail the command; the JSON is still returned.
                PublishRetainedProjectTopic(ProjectsListTopic, json);
            }
            catch
            {
                /* best-effort publish */
            }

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

    private static string BuildProjectsListJson()
    {
        // With no root folder, including before Initialize, the list is an empty JSON array.
        if (!Directory.Exists(ProjectsRoot))
        {
            return "[]";
        }

        string[] directories = Directory.GetDirectories(ProjectsRoot!);
        var projectData = new List<object>();

        foreach (string dir in directories)
        {
            string name = new DirectoryInfo(dir).Name;
            // The store folder is skipped, as in every other scan of the projects root.
            if (IsReservedProjectDirectory(name))
            {
                continue;
            }

            // Branch lookup runs only when a store exists, so each listed project costs at most
            // one git call.
            bool hasGitStore = GitHelper.HasProjectGitStore(name);
            string? branch = null;
            bool isActive = string.Equals(ActiveProject, name, StringComparison.OrdinalIgnoreCase);

            if (hasGitStore)
            {
                var context = new ProjectGitContext(name, dir);
                var branchResult = GitHelper.GetCurrentBranch(context);
                if (branchResult.Success)
                {
                    // The branch name is trimmed of git's trailing newline; a failed lookup leaves
                    // "N/A".
                    branch = branchResult.Output.Trim();
                }
            }

            // Counts notebooks as FindLotnbFiles finds them, so the number matches what a load
            // would parse.
            int lotnbCount = LotnbParser.FindLotnbFiles(dir).Length;

            // Each entry looks like
            // {"name":"Demo","isActive":true,"hasGitStore":true,"branch":"main","lotnbFiles":3};
            // the active flag compares names case-insensitively.
            projectData.Add(new { name, isActive, hasGitStore, branch = branch ?? "N/A", lotnbFiles = lotnbCount });
        }

        return JsonSerializer.Serialize(projectData, new JsonSerializerOptions { WriteIndented = true });
    }

    private static void RefreshRetainedProjectsList()
    {
        try
        {
            // Any exception, from git or from publishing, is swallowed so callers' results do not
            // depend on the broadcast.
            PublishRetainedProjectTopic(ProjectsListTopic, BuildProjectsListJson());
        }
        catch
        {
            // Retained list refresh is best-effort.
        }
    }

    private static void PublishRetainedProjectTopic(string topic, string payload)
    {
        // Every retained publish and retraction in this class goes through this call with the
        // internal client id.
        StationRuntime.SendPublishOfTopic(topic, payload, InternalMqttClientId, 0, true);
    }

    private static void ClearRetainedProjectTopic(string topic)
    {
        // An empty retained payload deletes the retained message on the topic, as the MQTT
        // standard specifies.
        PublishRetainedProjectTopic(topic, string.Empty);
    }

    private static void PublishActiveProjectRetained(string? projectName)
    {
        try
        {
            if (string.IsNullOrEmpty(projectName))
            {
                // With no project the payload is {"activeProject":"unloaded"} and carries no
                // status field.
                string unloaded = JsonSerializer.Serialize(new { activeProject = "unloaded" });
                PublishRetainedProjectTopic(ProjectsActiveTopic, unloaded);
                return;
            }

            // Example for a loaded project: {"activeProject":"Demo","status":"loaded"}.
            string loaded = JsonSerializer.Serialize(new { activeProject = projectName, status = "loaded" });
            PublishRetainedProjectTopic(ProjectsActiveTopic, loaded);
        }
        catch
        {
            // Best-effort publish.
        }
    }

    private static void PublishProjectManifestTopic(string projectName)
    {
        // Silently does nothing for a blank name, a missing root or a missing folder, so callers
        // can pass names of projects just removed.
        if (string.IsNullOrWhiteSpace(projectName) || !Directory.Exists(ProjectsRoot))
        {
            return;
        }

        string projectPath = Path.Combine(ProjectsRoot!, projectName);
        if (!Directory.Exists(projectPath))
        {
            return;
        }

        try
        {
            // One git snapshot serves both the manifest and the status topic, so the two report
            // the same HEAD and dirty files.
            var git = ReadGitSnapshot(projectName, projectPath, StatusCommitCount);
            string manifest = BuildProjectManifestJson(projectName, projectPath, git);
            PublishRetainedProjectTopic($"$SYS/Calrorel/Projects/{projectName}/manifest", manifest);
            PublishProjectStatusTopic(projectName, git);
        }
        catch
        {
            // Best-effort publish.
        }
    }

    /// <summary>
    /// Publishes a manifest and status for every project folder except the store folder; each one
    /// fails independently.
    /// </summary>
    private static void PublishAllProjectManifests()
    {
        if (!Directory.Exists(ProjectsRoot))
        {
            return;
        }

        foreach (string dir in Directory.GetDirectories(ProjectsRoot!))
        {
            string name = new DirectoryInfo(dir).Name;
            if (IsReservedProjectDirectory(name))
            {
                continue;
            }

            PublishProjectManifestTopic(name);
        }
    }

    private static void PublishEntityOwnershipRetained()
    {
        try
        {
            // The payload comes from ThingOwnershipPublication.Current(), so it reflects whatever
            // the ledger holds at the moment of publishing.
            PublishRetainedProjectTopic(EntitiesOwnershipTopic, ThingOwnershipPublication.Current());
        }
        catch
        {
            // Best-effort publish.
        }
    }

    private static string BuildProjectManifestJson(string projectName, string projectPath, ProjectGitSnapshot? git)
    {
        // Reduces the snapshot to the HEAD short sha, dirty file count and branch that the
        // manifest builder needs.
        var commit = GetCommitInfo(git);
        // The manifest is stamped with the current UTC time.
        return ProjectManifestBuilder.Build(projectName, projectPath, commit, DateTimeOffset.UtcNow);
    }

    private static ProjectCommitInfo GetCommitInfo(ProjectGitSnapshot? git)
    {
        if (git is null)
        {
            // A project without a store reports branch "N/A"; one with a store but no branch
            // reports "".
            return new ProjectCommitInfo
            {
                Head = "",
                DirtyFiles = 0,
                Branch = "N/A"
            };
        }

        // The log lists the newest commit first, so the first record is HEAD; with no commits Head
        // is "".
        GitCommitRecord? current = git.Commits.FirstOrDefault();
        return new ProjectCommitInfo
        {
            Head = current?.Short ?? "",
            DirtyFiles = git.Status.Entries.Count,
            Branch = git.Status.Branch ?? ""
        };
    }

    public static CommandResult GetProject(string projectName)
    {
        CommandResult result = new CommandResult();

        // A blank name falls back to the active project, so an export can be requested without
        // naming it.
        projectName = projectName?.Trim();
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

        // Validated even when taken from ActiveProject, so every path uses the same checks.
        if (!TryValidateProjectName(projectName, out var validationError))
        {
            result.Success = false;
            result.Message = validationError;
            return result;
        }

        string projectPath = Path.Combine(ProjectsRoot!, projectName);
        if (!Directory.Exists(projectPath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found at '{projectPath}'.";
            return result;
        }

        try
        {
            // The whole export is built in memory before publishing.
            byte[] zipBytes = BuildProjectExportZip(projectName, projectPath);
            // Base64 grows the data by about a third, e.g. 3,000,000 zip bytes become 4,000,000
            // characters before the "zip64:" prefix.
            string zipBase64 = Convert.ToBase64String(zipBytes);

            // Publish as zip64: payload so the MQTT client can pipe it directly to -addProject.
            string payload = "zip64:" + zipBase64;
            string downloadTopic = $"$SYS/Calrorel/Projects/{projectName}/download";

            // The payload goes to a per-project download topic, in the same "zip64:..." form that
            // AddProject accepts.
            StationRuntime.SendTracePointData(payload, downloadTopic);

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "GetProject", $"Project '{projectName}' exported ({zipBytes.Length:N0} bytes) → {downloadTopic}",
                "Project: {ProjectName}", projectName);

            // Success response — the actual zip64 payload is on the download topic.
            result.Success = true;
            // KB is integer division by 1024, so a 5,000-byte export reports "4 KB".
            result.Message = $"Project '{projectName}' exported ({zipBytes.Length / 1024:N0} KB). " +
                             $"zip64 payload published on {downloadTopic}";
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error exporting project '{projectName}': {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Zips a project directory (without .git folders) into a byte array using the project name as a folder prefix.
    /// </summary>
    internal static byte[] BuildProjectExportZip(string projectName, string projectPath)
    {
        // The archive writes its central directory when disposed, so it must be disposed before
        // ms.ToArray(); leaveOpen keeps ms usable after that.
        using var ms = new MemoryStream();
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Recursion starts at the project root, which is also the base for relative entry
            // paths.
            AddDirectoryToZip(archive, projectPath, projectName, projectPath);
        }
        return ms.ToArray();
    }

    private static void AddDirectoryToZip(
        ZipArchive archive, string dir, string projectName, string projectRoot)
    {
        // Add all files in this directory under the project folder prefix.
        foreach (var file in Directory.EnumerateFiles(dir))
        {
            // Example: root "/p/Demo" and file "/p/Demo/sub/a.lotnb" give the entry
            // "Demo/sub/a.lotnb"; backslashes become slashes for other platforms.
            string relativePath = Path.GetRelativePath(projectRoot, file);
            archive.CreateEntryFromFile(file, $"{projectName}/{relativePath.Replace('\\', '/')}",
                CompressionLevel.Optimal);
        }

        // Recursively add subdirectories, excluding any .git directory.
        foreach (var subDir in Directory.EnumerateDirectories(dir))
        {
            // Folders named ".git" are skipped at every depth, in any case; files are not
            // filtered.
            if (string.Equals(new DirectoryInfo(subDir).Name, ".git", StringComparison.OrdinalIgnoreCase))
                continue;
            string relativePath = Path.GetRelativePath(projectRoot, subDir);
            // Folders get their own entries, so empty folders survive the round trip, and the
            // trailing slash is what IsZipDirectoryEntry looks for on import.
            archive.CreateEntry($"{projectName}/{relativePath.Replace('\\', '/')}/");
            AddDirectoryToZip(archive, subDir, projectName, projectRoot);
        }
    }

    /// <summary>
    /// Checks out a branch, tag or commit in a project; reloads the project when it is active.
    /// </summary>
    public static CommandResult ProjectCheckout(string argument)
    {
        CommandResult result = new CommandResult();
        argument = argument?.Trim();
        if (string.IsNullOrEmpty(argument))
        {
            result.Success = false;
            result.Message = "Usage: -projectCheckout <project-name> <branch/tag/commit>";
            return result;
        }

        // Splits at the last space: "My Project main" gives project "My Project" and ref "main",
        // so a project name may contain spaces but a ref cannot.
        int lastSpace = argument.LastIndexOf(' ');
        // No space at all, or a single space at the very start, leaves no project name.
        if (lastSpace <= 0)
        {
            result.Success = false;
            result.Message = "Usage: -projectCheckout <project-name> <branch/tag/commit>";
            return result;
        }

        string projectName = argument[..lastSpace].Trim();
        string refSpec = argument[(lastSpace + 1)..].Trim();

        if (!TryValidateProjectName(projectName, out var validationError))
        {
            result.Success = false;
            result.Message = validationError;
            return result;
        }

        string projectPath = Path.Combine(ProjectsRoot!, projectName);
        if (!Directory.Exists(projectPath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found.";
            return result;
        }

        var context = new ProjectGitContext(projectName, projectPath);
        // Checks out in the work tree; for an inactive project only files change and nothing is
        // loaded.
        GitResult checkoutResult = GitHelper.Checkout(context, refSpec);
        if (!checkoutResult.Success)
        {
            // The failure code comes from git's output, e.g. GIT_BAD_REF for an unknown ref.
            return result.Fail(ClassifyGitFailure(checkoutResult), "Checkout failed: " + checkoutResult.Error);
        }

        // An active project is reloaded so its running entities match the checked-out files;
        // LoadProject's result replaces the checkout message.
        if (string.Equals(ActiveProject, projectName, StringComparison.OrdinalIgnoreCase))
        {
            return LoadProject(projectName);
        }

        result.Success = true;
        result.Message = $"Checked out '{refSpec}' in project '{projectName}'.";
        // Republished so the retained manifest and status show the new HEAD.
        PublishProjectManifestTopic(projectName);
        return result;
    }

    /// <summary>
    /// The checks run in this order: name valid, folder present, git installed, store present. Each
    /// failure sets result with its code (none for the first two), and projectPath is valid only
    /// when it returns true.
    /// </summary>
    private static bool TryOpenGitProject(string projectName, CommandResult result, out string projectPath)
    {
        projectPath = string.Empty;

        if (!TryValidateProjectName(projectName, out var validationError))
        {
            result.Fail(null, validationError);
            return false;
        }

        projectPath = Path.Combine(ProjectsRoot!, projectName);
        if (!Directory.Exists(projectPath))
        {
            result.Fail(null, $"Project '{projectName}' not found.");
            return false;
        }
        if (!GitHelper.IsGitInstalled())
        {
            result.Fail("GIT_NOT_INSTALLED", "Git is not installed on this system.");
            return false;
        }
        if (!GitHelper.HasProjectGitStore(projectName))
        {
            result.Fail("GIT_NOT_A_REPO", $"Project '{projectName}' is not a git repository.");
            return false;
        }

        return true;
    }

    private static bool TryResolveCommit(ProjectGitContext context, string refSpec, CommandResult result, out string sha)
    {
        // Resolves any branch, tag or commit expression to a full sha before the file read or
        // restore uses it.
        GitResult resolved = GitHelper.ResolveCommit(context, refSpec);
        sha = resolved.Output?.Trim() ?? string.Empty;
        if (resolved.Success && sha.Length > 0)
        {
            return true;
        }

        // A timeout gives GIT_TIMEOUT; otherwise the code is GIT_BAD_REF, with git's own error
        // text only when ExitCode is -1 without a timeout and that text is present.
        result.Fail(resolved.TimedOut ? "GIT_TIMEOUT" : "GIT_BAD_REF",
            resolved.ExitCode == -1 && !resolved.TimedOut && !string.IsNullOrEmpty(resolved.Error)
                ? resolved.Error
                : $"'{refSpec}' is not a branch, tag or commit in this project.");
        return false;
    }

    /// <summary>
    /// A missing key is valid and yields fallback; a present value must parse and lie within [min,
    /// max] or the method returns false.
    /// </summary>
    private static bool TryReadCount(Dictionary<string, string> options, string key, int min, int max, int fallback, out int value)
    {
        value = fallback;
        if (!options.TryGetValue(key, out string? raw))
        {
            return true;
        }

        // NumberStyles.None rejects signs and surrounding spaces, so "5" passes but "+5", "-1" and
        // " 5" fail.
        return int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out value)
               && value >= min && value <= max;
    }

    private static string ReadSubject(ProjectGitContext context, string sha)
    {
        // Reads a single commit at sha with no file list; any failure gives an empty subject, so
        // the restore message simply leaves it out.
        GitResult result = GitHelper.Log(context, sha, 0, 1, null, GitLogFiles.None);
        if (!result.Success)
        {
            return string.Empty;
        }

        return GitOutputParser.ParseLog(result.Output, GitLogFiles.None).FirstOrDefault()?.Subject ?? string.Empty;
    }

    /// <summary>
    /// The commit author for the user who sent the current request.
    /// </summary>
    internal static string? RequestingAuthor()
    {
        // Commit author for the requesting user, as GitHelper.CommitAuthor maps it; the restore,
        // commit and write-back commits use it.
        return GitHelper.CommitAuthor(CurrentRequestingUser);
    }

    /// <summary>
    /// Strings longer than 7 characters are cut to their first 7; shorter ones stay as they are.
    /// </summary>
    private static string Shorten(string sha)
        => sha.Length > 7 ? sha[..7] : sha;

    /// <summary>
    /// True when <paramref name="raw"/> is a relative work-tree path with no empty, <c>.</c> or
    /// <c>..</c> segments; <paramref name="path"/> receives it with forward slashes.
    /// </summary>
    internal static bool TryNormalizeProjectPath(string? raw, out string path)
    {
        path = string.Empty;
        // Blank text and any control character are rejected before path handling starts.
        if (string.IsNullOrWhiteSpace(raw) || raw.Any(char.IsControl))
        {
            return false;
        }

        // Backslashes become slashes, so "sub\\a.lotnb" is returned as "sub/a.lotnb".
        string normalized = raw.Replace('\\', '/');
        // A path starting with '/', '-' or ':' is refused outright.
        if (normalized.StartsWith('/') || normalized.StartsWith('-') || normalized.StartsWith(':'))
        {
            return false;
        }
        // Also refuses paths the platform treats as rooted, such as "C:\\x" on Windows.
        if (Path.IsPathRooted(raw))
        {
            return false;
        }

        string[] segments = normalized.Split('/');
        // Any empty, "." or ".." segment is rejected, so "a//b", "./a" and "a/../b" all fail, and
        // so does a trailing slash.
        if (segments.Any(segment => segment.Length == 0 || segment == "." || segment == ".."))
        {
            return false;
        }

        path = normalized;
        return true;
    }

    private static CommandResult FailGit(CommandResult result, string prefix, GitResult git)
    {
        // Uses git's error text, or its standard output when the error text is blank, so the
        // message always carries some detail.
        string detail = string.IsNullOrWhiteSpace(git.Error) ? git.Output : git.Error;
        return result.Fail(ClassifyGitFailure(git), prefix + ": " + detail?.Trim());
    }

    /// <summary>
    /// Maps a known git invocation failure onto a stable error code; <see langword="null"/> for
    /// anything unrecognised, which otherwise stays unclassified.
    /// </summary>
    internal static string? ClassifyGitFailure(GitResult git)
    {
        // Timeouts are checked first and take priority over any text in the output.
        if (git.TimedOut)
        {
            return "GIT_TIMEOUT";
        }

        // Error and output are searched together, and the first matching group wins:
        // authentication, then conflict, dirty work tree, no upstream, detached HEAD, bad ref, not
        // a repo.
        string text = git.Error + "\n" + git.Output;

        // Matches are case-sensitive substrings, so each phrase must appear exactly as listed.
        if (text.Contains("terminal prompts disabled", StringComparison.Ordinal)
            || text.Contains("could not read Username", StringComparison.Ordinal)
            || text.Contains("could not read Password", StringComparison.Ordinal)
            || text.Contains("Authentication failed", StringComparison.Ordinal)
            || text.Contains("Permission denied (publickey", StringComparison.Ordinal)
            || text.Contains("Invalid username or password", StringComparison.Ordinal))
        {
            return "GIT_AUTH_REQUIRED";
        }
        // Partial-pull output is itself conflict markers: "CONFLICT (content)", not the word "conflict".
        if (text.Contains("Not possible to fast-forward", StringComparison.Ordinal)
            || text.Contains("not possible to fast-forward", StringComparison.Ordinal)
            || text.Contains("Diverging branches", StringComparison.Ordinal)
            || text.Contains("CONFLICT (", StringComparison.Ordinal))
        {
            return "GIT_CONFLICT";
        }
        // A pull that would clobber local edits refuses before touching the work tree.
        if (text.Contains("would be overwritten", StringComparison.Ordinal)
            || text.Contains("Please commit your changes or stash them", StringComparison.Ordinal))
        {
            return "GIT_DIRTY_WORKTREE";
        }
        if (text.Contains("There is no tracking information", StringComparison.Ordinal)
            || text.Contains("has no upstream branch", StringComparison.Ordinal)
            || text.Contains("No configured push destination", StringComparison.Ordinal))
        {
            return "GIT_NO_UPSTREAM";
        }
        if (text.Contains("You are not currently on a branch", StringComparison.Ordinal))
        {
            return "GIT_DETACHED_HEAD";
        }
        if (text.Contains("did not match any file(s) known to git", StringComparison.Ordinal)
            || text.Contains("invalid reference", StringComparison.Ordinal)
            || text.Contains("unknown revision", StringComparison.Ordinal)
            || text.Contains("bad revision", StringComparison.Ordinal)
            || text.Contains("Needed a single revision", StringComparison.Ordinal)
            || text.Contains("not a valid object name", StringComparison.Ordinal)
            || text.Contains("Not a valid object name", StringComparison.Ordinal))
        {
            return "GIT_BAD_REF";
        }
        if (text.Contains("not a git repository", StringComparison.Ordinal))
        {
            return "GIT_NOT_A_REPO";
        }

        return null;
    }

    /// <summary>Refreshes the project-loaded rule and theme name sets from the unified entity ledger.</summary>
    private static void RebuildOwnershipProjections()
    {
        // Both sets are cleared first, so standalone mode leaves them empty and no name from an
        // earlier project survives.
        ProjectLoadedRuleNames.Clear();
        ProjectLoadedThemeNames.Clear();
        if (string.IsNullOrEmpty(ActiveProject))
        {
            return;
        }

        // Fills the sets from the ledger entries of ActiveProject only.
        foreach (string name in EntityOwnershipStore.OwnedNames(ActiveProject, "rule"))
        {
            ProjectLoadedRuleNames.Add(name);
        }
        foreach (string name in EntityOwnershipStore.OwnedNames(ActiveProject, "theme"))
        {
            ProjectLoadedThemeNames.Add(name);
        }
    }

    private static void RecordLoadedOwnership(
        string projectName,
        string projectPath,
        string type,
        LotEntity entity)
    {
        // Entities without a name cannot be keyed in the ledger and are skipped.
        if (entity is null || string.IsNullOrWhiteSpace(entity.Name))
        {
            return;
        }

        // Built-in rules are never recorded as project-owned, so teardown never tries to remove
        // them.
        if (type == "rule" && PermissionRules.IsBuiltInRule(entity.Name))
        {
            return;
        }

        // The source file is stored relative to the project with forward slashes; entities without
        // a source file get "".
        string relativeFile = string.IsNullOrEmpty(entity.SourceFile)
            ? ""
            : ProjectManifestBuilder.ToForwardSlashRelative(projectPath, entity.SourceFile);
        // Set replaces any existing entry, so the last project to load an entity name becomes its
        // recorded owner.
        EntityOwnershipStore.Set(type, entity.Name, new EntityOwnershipEntry
        {
            Project = projectName,
            File = relativeFile,
            Cell = entity.CellIndex
        });
    }

    /// <summary>
    /// Case-insensitive; "visu" maps to Panel, and null or any unknown type falls back to Action.
    /// </summary>
    private static LotEntityType MapEntityType(string? entityType) => entityType?.ToLowerInvariant() switch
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

    private static void LoadProjectRuleOwnership()
    {
        // Repeats the ledger reset, load-or-migrate and projection rebuild that Initialize
        // performs, without touching ProjectsRoot.
        EntityOwnershipStore.Reset();
        EntityOwnershipStore.LoadOrMigrate(
            EntityOwnershipPath,
            ReadPersistedActiveProject(),
            EnumerateRunningEntitiesForMigration());
        RebuildOwnershipProjections();
    }

    private static bool PersistEntityOwnership()
    {
        string path = EntityOwnershipPath;
        // Returns Persist's result and logs the path when saving fails, so callers decide whether
        // to roll back.
        bool saved = EntityOwnershipStore.Persist(path);
        if (!saved)
        {
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                "PersistEntityOwnership", "Failed to persist entity ownership metadata.", "Path: {Path}", path);
        }
        return saved;
    }

    private static bool PersistProjectRuleOwnership()
    {
        // Rules share the single ledger file, so persisting rule ownership means persisting the
        // whole ledger.
        return PersistEntityOwnership();
    }

    private static string ExtractProjectNameFromUrl(string url)
    {
        // Trailing slashes are removed first, so a URL ending ".../repo/" yields "repo".
        string name = url.TrimEnd('/');
        if (name.EndsWith(".git", StringComparison.Ordinal))
        {
            // Removes a ".git" suffix (case-sensitive), so ".../Demo.git" yields "Demo".
            name = name[..^4];
        }

        // Take last path segment.
        int lastSlash = name.LastIndexOf('/');
        if (lastSlash >= 0)
        {
            // Keeps only the last path segment, e.g. ".../org/Demo" gives "Demo".
            name = name[(lastSlash + 1)..];
        }

        // Also handle SSH-style URLs with colons.
        int lastColon = name.LastIndexOf(':');
        if (lastColon >= 0)
        {
            // SSH-style sources such as "host:Demo" have no slash before the name, so the text
            // after the last colon is taken.
            name = name[(lastColon + 1)..];
        }

        // A source that reduces to nothing is named "project".
        return string.IsNullOrEmpty(name) ? "project" : name;
    }

    private static bool IsReservedProjectDirectory(string name)
    {
        // Ordinal comparison, so only the exact ".git-stores" is reserved; ".Git-Stores" is not.
        return string.Equals(name, GitStoresDirectoryName, StringComparison.Ordinal);
    }

    private static bool TryValidateProjectName(string projectName, out string? error)
    {
        // Does not trim; callers trim before calling.
        error = null;

        if (IsReservedProjectDirectory(projectName))
        {
            error = "'.git-stores' is a reserved directory and not a project.";
            return false;
        }

        // Slashes are checked separately from the platform's invalid set so the error message can
        // suggest hyphens.
        if (projectName.IndexOf('/') >= 0 || projectName.IndexOf('\\') >= 0)
        {
            error = "Project name cannot contain '/' or '\\' (use hyphens or spaces instead, e.g. 'Traceability-System').";
            return false;
        }

        // Uses the platform's invalid file name characters, so the accepted set differs between
        // Windows and other systems.
        if (projectName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            error = "Project name contains invalid file name characters.";
            return false;
        }

        if (projectName == "." || projectName == "..")
        {
            error = "Invalid project name.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Removes a failed clone's work tree and git store, so a retry clones into the
    /// same name instead of stalling on "already exists".
    /// </summary>
    private static void RemoveFailedClone(string workTree, string gitDir)
    {
        // The work tree and the store are tried separately, so a failure on one does not stop
        // cleanup of the other.
        foreach (string directory in new[] { workTree, gitDir })
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    // Forced deletion is needed because git object files may be read-only.
                    DeleteDirectoryForce(directory);
                }
            }
            catch (Exception cleanupEx)
            {
                // Best effort; a leftover folder otherwise fails every retry of the same URL.
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "AddProject", $"Could not remove '{directory}' after a failed clone: {cleanupEx.Message}",
                    "Clone cleanup");
            }
        }
    }

    /// <summary>
    /// Clears a project working tree before replacing files from an imported zip.
    /// Keeps a .git directory but removes everything else.
    /// </summary>
    private static void ClearProjectWorkTree(string projectPath)
    {
        // A missing folder is treated as already clear.
        if (!Directory.Exists(projectPath))
        {
            return;
        }

        // Top-level files go first, each with its read-only flag cleared.
        foreach (string file in Directory.GetFiles(projectPath))
        {
            DeleteFileForce(file);
        }

        foreach (string dir in Directory.GetDirectories(projectPath))
        {
            // A .git folder in the work tree, matched in any case, is kept.
            if (string.Equals(Path.GetFileName(dir), ".git", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            DeleteDirectoryForce(dir);
        }
    }

    /// <summary>
    /// Deletes a file, clearing the read-only attribute first (git pack files ship read-only).
    /// </summary>
    private static void DeleteFileForce(string file)
    {
        // Only the read-only bit is cleared; other attributes are kept, and File.Delete then runs.
        var attributes = File.GetAttributes(file);
        if ((attributes & FileAttributes.ReadOnly) != 0)
        {
            File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
        }
        File.Delete(file);
    }

    /// <summary>
    /// Deletes a directory tree whose files may be read-only (a git store always is).
    /// </summary>
    private static void DeleteDirectoryForce(string dir)
    {
        // Clears read-only on every file at any depth, then deletes the whole tree in one
        // recursive call.
        foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            DeleteFileForce(file);
        }
        Directory.Delete(dir, recursive: true);
    }

    /// <summary>
    /// Returns the notebook new entities are appended to (project.lotnb when the project has none).
    /// </summary>
    private static string GetPrimaryNotebookFile(string[] lotnbFiles)
    {
        // With no notebooks, new cells go into "project.lotnb" in the active project;
        // AppendCellToFile creates it if needed.
        if (lotnbFiles is null || lotnbFiles.Length == 0)
        {
            return Path.Combine(ActiveProjectPath!, "project.lotnb");
        }

        // Notebooks outside the per-type set rank first, then by cell count.
        var canonicalNotebooks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "models.lotnb",
            "actions.lotnb",
            "routes.lotnb",
            "rules.lotnb",
            "python.lotnb",
            "themes.lotnb",
            "panels.lotnb",
            "things.lotnb",
            "project.lotnb"
        };

        string? chosen = null;
        int bestScore = -1;

        foreach (string file in lotnbFiles)
        {
            string fileName = Path.GetFileName(file);
            bool isCanonical = canonicalNotebooks.Contains(fileName);
            int cellCount = CountLotnbCells(file);
            // Score = cells + 1000 for notebooks outside the set: "flow.lotnb" with 3 cells scores
            // 1003 and beats "actions.lotnb" with 12. The strict greater-than keeps the first file
            // on ties.
            int score = cellCount + (isCanonical ? 0 : 1000);

            if (score > bestScore)
            {
                bestScore = score;
                chosen = file;
            }
        }

        return chosen ?? lotnbFiles[0];
    }

    /// <summary>
    /// Counts cells in a .lotnb file by reading its JSON array length.
    /// </summary>
    private static int CountLotnbCells(string filePath)
    {
        // Any failure to read or parse counts as 0 cells, so an unreadable notebook only lowers
        // its score.
        try
        {
            string contents = File.ReadAllText(filePath);
            // Case-insensitive property names, so notebook JSON using either casing is counted.
            var cells = JsonSerializer.Deserialize<List<LotnbCell>>(contents, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return cells?.Count ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Gets the target .lotnb file for a given entity type.
    /// </summary>
    private static string GetTargetFile(string entityType)
    {
        // Maps an entity type to its per-type notebook name, case-insensitively; unknown or null
        // types map to "project.lotnb".
        string fileName = entityType?.ToLowerInvariant() switch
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
        // The path lies under ActiveProjectPath, so this needs an active project.
        return Path.Combine(ActiveProjectPath!, fileName);
    }

    /// <summary>
    /// Writes entity content back into the appropriate .lotnb notebook file.
    /// </summary>
    private static void WriteEntityToProject(string entityType, string entityName, string entityContent)
    {
        // Nameless entities cannot be found or recorded, so nothing is written.
        if (string.IsNullOrWhiteSpace(entityName))
        {
            return;
        }

        var lotEntityType = MapEntityType(entityType);
        // Notebooks are found afresh on every write, so files added since the load are included.
        var lotnbFiles = LotnbParser.FindLotnbFiles(ActiveProjectPath!);

        // Try to find the entity by exact name first.
        foreach (string file in lotnbFiles)
        {
            // The first notebook holding the entity's cell takes the update; later files are not
            // checked.
            int cellIndex = LotnbParser.FindEntityCellIndex(file, lotEntityType, entityName);
            if (cellIndex >= 0)
            {
                // An existing cell is updated in place, keeping the entity's position.
                UpdateCellInFile(file, cellIndex, entityContent, lotEntityType, entityName);
                return;
            }
        }

        // A command without source text cannot create a new cell, so it is logged and skipped;
        // existing cells are still updated above even with empty content.
        if (string.IsNullOrWhiteSpace(entityContent))
        {
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                "WriteEntityToProject", $"Skipped appending {entityType} '{entityName}' — the command carried no source to store.",
                "Entity: {EntityName}", entityName);
            return;
        }

        // Entity not found by exact name - append new entity to the primary .lotnb file.
        string primaryFile = GetPrimaryNotebookFile(lotnbFiles);
        // A new entity is appended as a new last cell of the chosen notebook.
        AppendCellToFile(primaryFile, entityContent, lotEntityType);
    }

    /// <summary>
    /// Removes an entity from the appropriate .lotnb notebook file.
    /// </summary>
    private static void RemoveEntityFromProject(string entityType, string entityName)
    {
        // Nameless entities are ignored, as in the write path.
        if (string.IsNullOrWhiteSpace(entityName))
        {
            return;
        }

        var lotEntityType = MapEntityType(entityType);
        var lotnbFiles = LotnbParser.FindLotnbFiles(ActiveProjectPath!);

        // Unlike the write path, every notebook is processed, so each cell defining the entity is
        // removed wherever it sits.
        foreach (string file in lotnbFiles)
        {
            RemoveEntityCellsFromFile(file, lotEntityType, entityName);
        }
    }

    /// <summary>
    /// Replaces the content of a specific cell in a .lotnb file.
    /// </summary>
    private static void UpdateCellInFile(string filePath, int cellIndex, string newContent,
        LotEntityType entityType, string entityName)
    {
        // The whole file is read and rewritten; there is no partial update of the notebook.
        string contents = File.ReadAllText(filePath);
        var cells = LotnbParser.DeserializeCells(contents);

        // An index past the end leaves the file unchanged.
        if (cells is null || cellIndex >= cells.Count)
        {
            return;
        }

        // Python cells keep their script name apart from their code, so both fields are recomputed
        // from the new source.
        if (entityType == LotEntityType.Python)
        {
            var (normalizedScriptName, normalizedValue) = LotnbParser.FormatPythonCellForStorage(newContent);
            cells[cellIndex].ScriptName = normalizedScriptName;
            cells[cellIndex].Value = normalizedValue;
        }
        else if (cells[cellIndex].Language?.ToLowerInvariant() == "lot")
        {
            // In a LOT cell only the entity's own block is replaced, so other entities sharing the
            // cell keep their text.
            cells[cellIndex].Value = LotnbParser.ReplaceLotEntityBlock(
                cells[cellIndex].Value, entityType, entityName, newContent);
        }
        else
        {
            // For non-LOT cells, just replace the cell value.
            cells[cellIndex].Value = newContent;
        }

        string updated = LotnbParser.SerializeCells(cells);
        // The serialized cells replace the whole file.
        File.WriteAllText(filePath, updated);
    }

    /// <summary>
    /// Removes an entity from a specific .lotnb file.
    /// </summary>
    private static void RemoveEntityCellsFromFile(string filePath, LotEntityType entityType, string entityName)
    {
        // TryReadCells returns null for a file it cannot read, which is skipped.
        var cells = LotnbParser.TryReadCells(filePath);
        if (cells is null)
        {
            return;
        }

        var removedIndices = new List<int>();

        // Walks backwards so RemoveAt does not shift cells still to be checked: for [A, X, B, X]
        // it removes index 3, then index 1.
        for (int i = cells.Count - 1; i >= 0; i--)
        {
            if (LotnbParser.CellDefinesEntity(cells[i], entityType, entityName))
            {
                // The warning is logged before removal, because the whole cell goes, including any
                // other entities in it.
                WarnIfCellHoldsOtherEntities(cells[i], filePath, entityType, entityName);
                cells.RemoveAt(i);
                removedIndices.Add(i);
            }
        }

        // A file that held no matching cell is not rewritten.
        if (removedIndices.Count == 0)
        {
            return;
        }

        string updated = LotnbParser.SerializeCells(cells);
        File.WriteAllText(filePath, updated);
    }

    /// <summary>
    /// A <c>.lotnb</c> cell is the statement unit, and backstitch continuation joins statements
    /// into one cell — so removing an entity deletes every other entity sharing that cell. Warn
    /// rather than fail; the entity could not have been removed any other way.
    /// </summary>
    private static void WarnIfCellHoldsOtherEntities(
        LotnbCell cell, string filePath, LotEntityType removedType, string removedName)
    {
        // Only LOT cells can hold several entities; other cell languages are skipped.
        if (cell.Language?.ToLowerInvariant() != "lot")
        {
            return;
        }

        // Lists the cell's other entities: any whose type differs, or whose name differs
        // case-insensitively.
        var others = LotnbParser.ListCellEntities(cell.Value)
            .Where(entity => entity.EntityType != removedType
                || !string.Equals(entity.Name, removedName, StringComparison.OrdinalIgnoreCase))
            .Select(entity => $"{entity.EntityType} '{entity.Name}'")
            .ToList();

        if (others.Count == 0)
        {
            return;
        }

        // Logged at warning level; removal still proceeds.
        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
            "RemoveEntityFromProject",
            $"Removing {removedType} '{removedName}' also dropped {string.Join(", ", others)} — " +
            $"they share one cell in {Path.GetFileName(filePath)}.",
            "Entity: {EntityName}", removedName);
    }

    /// <summary>
    /// Appends a new cell to the end of a .lotnb file for new entities.
    /// </summary>
    private static void AppendCellToFile(string filePath, string content, LotEntityType entityType)
    {
        List<LotnbCell> cells;
        // A missing notebook starts as an empty list and is created when written.
        if (File.Exists(filePath))
        {
            string contents = File.ReadAllText(filePath);
            cells = LotnbParser.DeserializeCells(contents);
        }
        else
        {
            cells = new List<LotnbCell>();
        }

        if (entityType == LotEntityType.Python)
        {
            var (scriptName, value) = LotnbParser.FormatPythonCellForStorage(content);
            // Python source is split into script name and value, as in the update path, so both
            // cell forms match.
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
            // Every other entity type is stored as a LOT cell holding the command text as given.
            cells.Add(new LotnbCell
            {
                Kind = 2,
                Language = "lot",
                Value = content
            });
        }

        string updated = LotnbParser.SerializeCells(cells);
        // The whole list is written back, with the new cell last.
        File.WriteAllText(filePath, updated);
    }

    /// <summary>
    /// Copies a directory and all its contents recursively.
    /// </summary>
    /// <param name="excludeGit">
    /// Skip <c>.git</c> entries at every level, so a copy never brings an inline git store
    /// into a project working tree.
    /// </param>
    private static void CopyDirectory(string sourceDir, string destDir, bool excludeGit = false)
    {
        // Full path plus separator, for an exact prefix test when checking subfolders.
        string destDirFull = Path.GetFullPath(destDir) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(destDir);

        foreach (string file in Directory.GetFiles(sourceDir))
        {
            string fileName = Path.GetFileName(file);
            // Exact, case-sensitive match: only a file named ".git" is skipped, while ".GIT" is
            // copied.
            if (excludeGit && fileName == ".git")
            {
                continue;
            }

            string destFile = Path.Combine(destDir, fileName);
            // Overwrite lets a copy into an existing folder replace same-named files, which the
            // zip replace path relies on.
            File.Copy(file, destFile, overwrite: true);
        }

        foreach (string subDir in Directory.GetDirectories(sourceDir))
        {
            string dirName = new DirectoryInfo(subDir).Name;
            // Folders named ".git" are skipped at every depth, because excludeGit is passed down.
            if (excludeGit && dirName == ".git")
            {
                continue;
            }
            string sourceDirFull = Path.GetFullPath(subDir) + Path.DirectorySeparatorChar;
            // Do not recurse into our own destination tree (e.g. copying a project into itself).
            if (destDirFull.StartsWith(sourceDirFull, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string destSubDir = Path.Combine(destDir, dirName);
            CopyDirectory(subDir, destSubDir, excludeGit);
        }
    }

    private static void PublishProjectInfo(string projectName)
    {
        // Publishes the active project record; LoadProjectFromPath calls it after a successful
        // load.
        PublishActiveProjectRetained(projectName);
    }

    private static class PathInternal
    {
        /// <summary>
        /// Windows paths compare case-insensitively, others case-sensitively; the zip extraction
        /// prefix check uses this.
        /// </summary>
        public static readonly StringComparison PathComparison =
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    }

    /// <summary>
    /// Names that a project's ledger records, split by category, so teardown can retract each
    /// entity's retained topics; themes have no list and are not retracted.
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
    /// Lists every live entity with its type, name and the ledger's origin for it, plus
    /// per-category counts; themes are not listed.
    /// </summary>
    private static (List<object> Entities, object Counts) EnumerateCurrentEntities()
    {
        var actions = LiveLotCollections.Actions();
        var models = LiveLotCollections.Models();
        var routes = LiveLotCollections.Routes();
        var ruleCollection = PermissionRules.CompiledScripts;
        // Project rules are the compiled rule names that are not built-in, sorted
        // case-insensitively.
        var projectRuleNames = ruleCollection.Keys
            .Where(name => !string.IsNullOrWhiteSpace(name) && !PermissionRules.IsBuiltInRule(name))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var pythonScripts = PythonExecutor.GetRegisteredScripts().ToList();
        var panels = LiveLotCollections.PanelNames();

        var entities = new List<object>();

        // Route-event actions and unnamed ones are left out; each entry's origin comes from
        // EntityOwnershipStore.OriginFor.
        foreach (var action in actions.Where(a => !a.IsRouteEvent && !string.IsNullOrWhiteSpace(a.Name)))
        {
            entities.Add(new { type = "action", name = action.Name, origin = EntityOwnershipStore.OriginFor("action", action.Name) });
        }

        foreach (var model in models.Where(m => !string.IsNullOrWhiteSpace(m.Name)))
        {
            entities.Add(new { type = "model", name = model.Name, origin = EntityOwnershipStore.OriginFor("model", model.Name) });
        }

        foreach (var route in routes.Where(r => !string.IsNullOrWhiteSpace(r.Name)))
        {
            // Routes and agents share one collection; IsAgent chooses which type key is listed and
            // looked up.
            string type = OwnershipTypeOf(route);
            entities.Add(new { type, name = route.Name, origin = EntityOwnershipStore.OriginFor(type, route.Name) });
        }

        foreach (string ruleName in projectRuleNames)
        {
            entities.Add(new { type = "rule", name = ruleName, origin = EntityOwnershipStore.OriginFor("rule", ruleName) });
        }

        foreach (string scriptName in pythonScripts.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Where(n => !string.IsNullOrWhiteSpace(n)))
        {
            entities.Add(new { type = "python", name = scriptName, origin = EntityOwnershipStore.OriginFor("python", scriptName) });
        }

        foreach (string panelName in panels.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Where(n => !string.IsNullOrWhiteSpace(n)))
        {
            entities.Add(new { type = "panel", name = panelName, origin = EntityOwnershipStore.OriginFor("panel", panelName) });
        }

        int thingCount = 0;
        // Things are included only when the Thing runtime lists them successfully; otherwise their
        // count stays 0.
        ThingListResult? thingList = TryListThings();
        if (thingList is not null && thingList.Success)
        {
            thingCount = thingList.Things.Count;
            foreach (var thing in thingList.Things)
            {
                if (!string.IsNullOrWhiteSpace(thing.Name))
                {
                    entities.Add(new { type = "thing", name = thing.Name, origin = EntityOwnershipStore.OriginFor("thing", thing.Name) });
                }
            }
        }

        // Counts use the same collections; routes exclude agents and agents count only
        // AGENT_DEFINITION entries.
        var counts = new
        {
            actions = actions.Count(a => !a.IsRouteEvent && !string.IsNullOrWhiteSpace(a.Name)),
            models = models.Count,
            routes = routes.Count(r => !IsAgent(r)),
            agents = routes.Count(IsAgent),
            projectRules = PermissionRules.CountNonBuiltInRules(),
            python = pythonScripts.Count,
            panels = panels.Count,
            things = thingCount
        };

        return (entities, counts);
    }

    private static bool IsAgent(RouteProvider route)
        => string.Equals(route.Type, "AGENT_DEFINITION", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ledger type key for a route entry, so routes and agents are owned under separate keys.
    /// </summary>
    private static string OwnershipTypeOf(RouteProvider route) => IsAgent(route) ? "agent" : "route";

    private static string FirstError(CommandResult result)
    {
        // The first non-blank error if there is one, otherwise the message.
        return result.Errors.FirstOrDefault(error => !string.IsNullOrWhiteSpace(error)) ?? result.Message;
    }

    /// <summary>
    /// Iterator with yield, so live collections are read only when LoadOrMigrate enumerates it. It
    /// includes themes, which the entity manifest omits.
    /// </summary>
    private static IEnumerable<(string Type, string Name)> EnumerateRunningEntitiesForMigration()
    {
        foreach (var action in SnapshotActions())
        {
            if (!action.IsRouteEvent && !string.IsNullOrWhiteSpace(action.Name))
            {
                yield return ("action", action.Name!);
            }
        }

        foreach (var model in ModelHandler.SnapshotModels())
        {
            if (!string.IsNullOrWhiteSpace(model.Name))
            {
                yield return ("model", model.Name!);
            }
        }

        foreach (var route in RouteHandler.SnapshotRoutes())
        {
            if (!string.IsNullOrWhiteSpace(route.Name))
            {
                yield return (OwnershipTypeOf(route), route.Name!);
            }
        }

        foreach (var ruleName in PermissionRules.CompiledScripts.Keys)
        {
            if (!string.IsNullOrWhiteSpace(ruleName) && !PermissionRules.IsBuiltInRule(ruleName))
            {
                yield return ("rule", ruleName);
            }
        }

        foreach (var script in PythonExecutor.GetRegisteredScripts())
        {
            if (!string.IsNullOrWhiteSpace(script))
            {
                yield return ("python", script);
            }
        }

        foreach (var panel in VisusHandler.SnapshotPanelNames())
        {
            if (!string.IsNullOrWhiteSpace(panel))
            {
                yield return ("panel", panel);
            }
        }

        var thingEntities = TryListThings();
        if (thingEntities?.Success == true)
        {
            foreach (var thing in thingEntities.Things)
            {
                if (!string.IsNullOrWhiteSpace(thing.Name))
                {
                    yield return ("thing", thing.Name);
                }
            }
        }

        // Themes are listed by every compiled theme name, without a built-in filter like the one
        // used for rules.
        foreach (var themeName in ThemeHandler.CompiledThemes.Keys)
        {
            if (!string.IsNullOrWhiteSpace(themeName))
            {
                yield return ("theme", themeName);
            }
        }
    }

    /// <summary>
    /// Compact JSON with message, project, entities and counts; the "load" key appears only when a
    /// load report is passed.
    /// </summary>
    internal static string BuildLoadedEntityManifestJson(string projectName, string summaryMessage, object? load = null)
    {
        var (entities, counts) = EnumerateCurrentEntities();
        var options = new JsonSerializerOptions { WriteIndented = false };

        if (load is null)
        {
            return JsonSerializer.Serialize(new
            {
                message = summaryMessage,
                project = projectName,
                entities,
                counts
            }, options);
        }

        return JsonSerializer.Serialize(new
        {
            message = summaryMessage,
            project = projectName,
            entities,
            counts,
            load
        }, options);
    }

    internal static string RelabelLoadedManifestAsAdded(string loadJson, string projectName)
    {
        // Default summary used when the incoming text has no usable message.
        string summaryMessage = $"Project '{projectName}' loaded.";
        object? load = null;

        try
        {
            using JsonDocument doc = JsonDocument.Parse(loadJson);
            // Takes the original load summary and report from LoadProject's JSON, while entities
            // and counts are read fresh.
            if (doc.RootElement.TryGetProperty("message", out JsonElement messageEl))
            {
                string? messageText = messageEl.GetString();
                if (!string.IsNullOrWhiteSpace(messageText))
                {
                    summaryMessage = messageText;
                }
            }

            if (doc.RootElement.TryGetProperty("load", out JsonElement loadEl))
            {
                // Clone copies the element so it stays valid after the document is disposed at the
                // end of this using.
                load = loadEl.Clone();
            }
        }
        catch (JsonException)
        {
            // Non-JSON input, such as a plain message, becomes the summary text itself.
            if (!string.IsNullOrWhiteSpace(loadJson))
            {
                summaryMessage = loadJson;
            }
        }

        // Example: "Project 'Demo' added and loaded. Project 'Demo' loaded: 12 entities ...".
        string message = $"Project '{projectName}' added and loaded. {summaryMessage}";
        return BuildLoadedEntityManifestJson(projectName, message, load);
    }

    /// <summary>
    /// Builds JSON describing what is actually loaded in the broker process — the active project plus
    /// every registered action, model, route, agent, rule, Python script, panel and Thing.
    /// </summary>
    public static string BuildEntityManifestFromMemory()
    {
        // Same entities and counts as the load manifest, under "activeProject" (null when
        // standalone) instead of message and project.
        var (entities, counts) = EnumerateCurrentEntities();

        var manifest = new
        {
            activeProject = ActiveProject,
            entities,
            counts
        };

        return JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>
    /// Lists every entity registered in the broker memory without the project git metadata.
    /// </summary>
    public static CommandResult ListEntities()
    {
        // Always succeeds; any exception from enumeration propagates to the caller.
        return new CommandResult
        {
            Success = true,
            Message = BuildEntityManifestFromMemory()
        };
    }
    
    private static void PublishEntitySnapshot()
    {
        try
        {
            // Asks the MQTT service, if one is running, to send its information publish; a null
            // service or any exception is ignored.
            var mqttServer = MQTTServiceStartup.GetMqttService();
            mqttServer?.SendInformation();
        }
        catch
        {
            // Best-effort entity snapshot publish.
        }
    }

    private static long ProcessStartUnixMs()
    {
        try
        {
            // The process start time serves as the base for the status sequence numbers.
            return new DateTimeOffset(Process.GetCurrentProcess().StartTime).ToUnixTimeMilliseconds();
        }
        catch (Exception)
        {
            // Falls back to the current time if the process start time cannot be read.
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }

    /// <summary>
    /// Parsed git status plus recent commits, newest first; null in its place means the project has
    /// no store or status failed.
    /// </summary>
    internal sealed class ProjectGitSnapshot
    {
        public GitStatusSnapshot Status { get; init; } = new();

        public List<GitCommitRecord> Commits { get; init; } = new();
    }

    /// <summary>
    /// Null when there is no store or status fails; otherwise up to commitCount commits are read.
    /// </summary>
    internal static ProjectGitSnapshot? ReadGitSnapshot(string projectName, string projectPath, int commitCount)
    {
        if (!GitHelper.HasProjectGitStore(projectName))
        {
            return null;
        }

        var context = new ProjectGitContext(projectName, projectPath);
        var statusResult = GitHelper.StatusV2(context);
        if (!statusResult.Success)
        {
            return null;
        }

        // Status is parsed first because its Oid shows whether any commit exists.
        var status = GitOutputParser.ParseStatus(statusResult.Output);
        var commits = new List<GitCommitRecord>();

        // No HEAD means there are no commits yet; log would fail with "no HEAD".
        if (status.Oid is not null && commitCount > 0)
        {
            // Reads the newest commitCount commits with no file lists; a failed log leaves the
            // list empty but keeps the status.
            var logResult = GitHelper.Log(context, null, 0, commitCount,
                null, GitLogFiles.None);
            if (logResult.Success)
            {
                commits = GitOutputParser.ParseLog(logResult.Output, GitLogFiles.None);
            }
        }

        return new ProjectGitSnapshot { Status = status, Commits = commits };
    }

    // Monotonic per-project stamp so a UI can tell which publish is the most recent
    // (retained snapshots can arrive in any order across subscribers/reconnects).
    private static readonly ConcurrentDictionary<string, long> StatusSequence = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The first status publish for a project uses this value and each later one adds 1. With start
    /// time S, a project's first three publishes carry S, S+1, S+2, so a restarted process starts
    /// from a later S.
    /// </summary>
    internal static readonly long StatusSequenceStart = ProcessStartUnixMs();

    internal static string BuildProjectStatusJson(string projectName, ProjectGitSnapshot? git)
    {
        // "active" compares the name to ActiveProject case-insensitively.
        bool isActive = string.Equals(ActiveProject, projectName, StringComparison.OrdinalIgnoreCase);
        // The newest commit is HEAD; none means "head" and "head_message" are "".
        var head = git?.Commits.FirstOrDefault();
        GitStatusSnapshot? status = git?.Status;
        // Older plain-string fields (branch, head, dirty_files, recent_commits) sit beside the
        // structured fields (headCommit, worktree, commits), and both sets come from the same
        // snapshot.
        var root = new JsonObject
        {
            ["name"] = projectName,
            ["active"] = isActive,
            ["git"] = git is not null,
            // Monotonic per-process sequence + publish time, so the UI ring buffer can order
            // snapshot rows explicitly (retained updates can land in any order).
            ["seq"] = StatusSequence.AddOrUpdate(projectName, StatusSequenceStart, (_, n) => n + 1),
            ["updatedAt"] = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            ["branch"] = git is null ? "N/A" : status!.Branch ?? "",
            ["head"] = head?.Short ?? "",
            ["head_message"] = head?.Subject ?? "",
            ["dirty_files"] = status is null ? "" : GitOutputParser.ToPorcelainV1(status),
            ["recent_commits"] = git is null ? ""
                : string.Join('\n', git.Commits.Take(LegacyRecentCommitCount)
                    .Select(c => c.Short + " " + c.Subject)),
            // Additive, never-removed fields: safe for old clients, available to new ones.
            ["detached"] = status?.Detached ?? false,
            ["upstream"] = status?.Upstream,
            ["ahead"] = status?.Ahead ?? 0,
            ["behind"] = status?.Behind ?? 0,
            ["headCommit"] = head is null ? null : (JsonNode)CommitNode(head),
            ["worktree"] = status is null
                ? (JsonNode)new JsonArray()
                : JsonSerializer.SerializeToNode(status.Entries, HistoryJsonOptions),
            ["commits"] = git is null
                ? (JsonNode)new JsonArray()
                : new JsonArray(git.Commits.Select(c => (JsonNode)CommitNode(c)).ToArray())
        };

        // Serialized with the shared options: camelCase property names for nested records,
        // indented output.
        return root.ToJsonString(HistoryJsonOptions);
    }

    private static void PublishProjectStatusTopic(string projectName, ProjectGitSnapshot? git)
    {
        try
        {
            // Publishes a fresh status JSON, with its next sequence number, to the project's
            // retained status topic; failures are ignored.
            PublishRetainedProjectTopic($"$SYS/Calrorel/Projects/{projectName}/status",
                BuildProjectStatusJson(projectName, git));
        }
        catch
        {
            // Best-effort publish.
        }
    }

    /// <summary>
    /// Returns recent commits for a project as JSON: sha, short, parents, subject,
    /// author, authorEmail, date, and (for real history) per-commit changed files.
    /// </summary>
    public static CommandResult ProjectLog(string argument)
    {
        CommandResult result = new();
        // Only ref, skip, limit and path are options; any other token, including other name=value
        // text, belongs to the project name.
        var (words, options) = ParseProjectArguments(argument, "ref", "skip", "limit", "path");
        if (words.Count == 0)
        {
            return result.Fail(null, "Usage: -projectLog <project> [ref=<branch/tag/commit>] [skip=N] [limit=N] [path=<file>]");
        }

        // Plain words are rejoined with single spaces, so a project name containing spaces can be
        // given unquoted.
        string projectName = string.Join(' ', words);
        if (!TryOpenGitProject(projectName, result, out string projectPath))
        {
            return result;
        }

        // skip must be 0 or more; limit must be 1 to 200 and defaults to 20.
        if (!TryReadCount(options, "skip", 0, int.MaxValue, 0, out int skip)
            || !TryReadCount(options, "limit", 1, MaxLogLimit, DefaultLogLimit, out int count))
        {
            return result.Fail(null, $"skip must be 0 or more and limit between 1 and {MaxLogLimit}. {"Usage: -projectLog <project> [ref=<branch/tag/commit>] [skip=N] [limit=N] [path=<file>]"}");
        }
        options.TryGetValue("ref", out string? refSpec);
        string? path = null;
        // A path option must pass TryNormalizeProjectPath; the normalized form is passed to git.
        if (options.TryGetValue("path", out string? rawPath)
            && !TryNormalizeProjectPath(rawPath, out path))
        {
            return result.Fail(null, $"Invalid path '{rawPath}'.");
        }

        var context = new ProjectGitContext(projectName, projectPath);
        // Without an explicit ref, a project whose HEAD has no commit has no history to report.
        var status = GitOutputParser.ParseStatus(GitHelper.StatusV2(context).Output ?? "");
        // With no commit at HEAD and no explicit ref, there is no history, so an empty page is
        // returned without running log.
        if (status.Oid is null && refSpec is null)
        {
            result.Success = true;
            result.Message = BuildLogJson(projectName, "HEAD", skip, count,
                new List<GitCommitRecord>(), hasMore: false);
            return result;
        }

        // Asks for one commit more than the limit, to learn whether older history exists.
        GitResult logResult = GitHelper.Log(context, refSpec, skip, count + 1,
            path, GitLogFiles.NameStatus);
        if (!logResult.Success)
        {
            return FailGit(result, "Log failed", logResult);
        }

        // The first pass gives each commit its changed files with their status letters.
        var commits = GitOutputParser.ParseLog(logResult.Output, GitLogFiles.NameStatus);
        // Per-file line counts come from a second pass and are merged into the same commits.
        GitResult numstat = GitHelper.Log(context, refSpec, skip, count + 1,
            path, GitLogFiles.Numstat);
        // Line counts from a second pass are merged into the same commits; if that pass fails, the
        // commits keep their files without counts.
        if (numstat.Success)
        {
            GitOutputParser.MergeNumstat(commits, GitOutputParser.ParseLog(numstat.Output, GitLogFiles.Numstat));
        }
        // One extra commit was requested to tell whether older history remains.
        bool hasMore = commits.Count > count;
        // Example: limit 20 and 21 commits returned gives hasMore true, and the 21st is dropped.
        if (hasMore)
        {
            commits.RemoveAt(commits.Count - 1);
        }

        result.Success = true;
        result.Message = BuildLogJson(projectName, refSpec ?? "HEAD", skip, count, commits,
            hasMore, path);
        return result;
    }

    private static string BuildLogJson(string projectName, string refSpec, int skip, int limit,
        List<GitCommitRecord> commits, bool hasMore, string? path = null)
    {
        // "ref" is the given ref or "HEAD", and "path" is null when no path filter was used.
        var root = new JsonObject
        {
            ["project"] = projectName,
            ["ref"] = refSpec,
            ["path"] = path,
            ["skip"] = skip,
            ["limit"] = limit,
            ["count"] = commits.Count,
            ["hasMore"] = hasMore,
            ["commits"] = new JsonArray(commits.Select(c => (JsonNode)CommitNode(c)).ToArray())
        };

        return root.ToJsonString(HistoryJsonOptions);
    }

    /// <summary>
    /// Reads a single file at a ref, as UTF-8 text or base64: the last argument must be the path.
    /// </summary>
    public static CommandResult ProjectShow(string argument)
    {
        CommandResult result = new();
        // No option keys, so every token is a word and the last two are the ref and the path.
        var (words, _) = ParseProjectArguments(argument);
        if (words.Count < 3)
        {
            return result.Fail(null, "Usage: -projectShow <project> <branch/tag/commit> <path>");
        }

        // Example: "My Project main docs/a.lotnb" gives path "docs/a.lotnb", ref "main" and
        // project "My Project".
        string pathToken = words[^1];
        string refToken = words[^2];
        string projectToken = string.Join(' ', words.Take(words.Count - 2));

        // The path is checked before any git call.
        if (!TryNormalizeProjectPath(pathToken, out string path))
        {
            return result.Fail(null, $"Invalid path '{pathToken}'.");
        }
        if (!TryOpenGitProject(projectToken, result, out string projectPath))
        {
            return result;
        }

        var context = new ProjectGitContext(projectToken, projectPath);
        // The ref is resolved to a full sha, so the size check and the read use the same commit.
        if (!TryResolveCommit(context, refToken, result, out string sha))
        {
            return result;
        }

        // Size first: never load more than the size limit into memory.
        GitResult size = GitHelper.BlobSize(context, sha, path);
        // A failed size lookup means the path is not in that commit (GIT_PATH_NOT_FOUND), unless
        // git timed out.
        if (!size.Success)
        {
            return result.Fail(size.TimedOut ? "GIT_TIMEOUT" : "GIT_PATH_NOT_FOUND",
                $"'{path}' does not exist at {refToken}.");
        }
        // A size above the limit fails with FILE_TOO_LARGE; example 5,000,000 > 4,194,304. If the
        // size text does not parse, no limit check is made.
        if (long.TryParse(size.Output.Trim(), NumberStyles.None, CultureInfo.InvariantCulture,
                out long sizeBytes) && sizeBytes > MaxShowBytes)
        {
            return result.Fail("FILE_TOO_LARGE",
                $"'{path}' is {sizeBytes} bytes at {refToken}; the limit is {MaxShowBytes} bytes.",
                new JsonObject { ["size"] = sizeBytes, ["limit"] = MaxShowBytes });
        }

        GitResult blob = GitHelper.ReadBlob(context, sha, path);
        // A read that succeeds but returns no bytes is still treated as a failure.
        if (!blob.Success || blob.OutputBytes is null)
        {
            return FailGit(result, "Show failed", blob);
        }

        // NUL bytes signal binary content; any other content is near-certainly text.
        (string encoding, string content) = EncodeFileContent(blob.OutputBytes);

        // "size" is the byte length actually read, and "content" is text or base64 as "encoding"
        // says.
        var root = new JsonObject
        {
            ["project"] = projectToken,
            ["ref"] = refToken,
            ["sha"] = sha,
            ["path"] = path,
            ["size"] = blob.OutputBytes.Length,
            ["encoding"] = encoding,
            ["content"] = content
        };

        result.Success = true;
        result.Message = root.ToJsonString(HistoryJsonOptions);
        return result;
    }

    internal static (string Encoding, string Content) EncodeFileContent(byte[] bytes)
    {
        // Data without a NUL byte is tried as UTF-8 text; data with one goes straight to base64.
        if (Array.IndexOf(bytes, (byte)0) < 0)
        {
            try
            {
                // The second constructor argument makes decoding throw on invalid bytes instead of
                // substituting replacement characters.
                return ("utf8", new UTF8Encoding(false, true).GetString(bytes));
            }
            catch (DecoderFallbackException)
            {
                // Invalid UTF-8 is still delivered; base64 is the safe representation.
            }
        }

        // Used for binary data and for text that is not valid UTF-8.
        return ("base64", Convert.ToBase64String(bytes));
    }

    /// <summary>
    /// Moves a project to a historical ref by rebuilding the work tree's content from that
    /// commit and committing it as a new forward commit — never a rewrite.
    /// </summary>
    public static CommandResult ProjectRestore(string argument)
    {
        CommandResult result = new();
        // Only force and message are options; the other words give the project name and ref.
        var (words, options) = ParseProjectArguments(argument, "force", "message");
        if (words.Count < 2)
        {
            return result.Fail(null, "Usage: -projectRestore <project> <branch/tag/commit> [force=true] [message=<text>]");
        }

        string refToken = words[^1];
        string projectName = string.Join(' ', words.Take(words.Count - 1));
        // Only "true", in any case, enables force; "yes" or "1" leave it off.
        bool force = options.TryGetValue("force", out string? forceText)
                     && string.Equals(forceText, "true", StringComparison.OrdinalIgnoreCase);
        options.TryGetValue("message", out string? customMessage);

        if (!TryOpenGitProject(projectName, result, out string projectPath))
        {
            return result;
        }

        var context = new ProjectGitContext(projectName, projectPath);
        GitResult statusResult = GitHelper.StatusV2(context);
        if (!statusResult.Success)
        {
            return FailGit(result, "Restore failed", statusResult);
        }
        GitStatusSnapshot status = GitOutputParser.ParseStatus(statusResult.Output);
        // Restore needs a branch with at least one commit: a detached HEAD, no branch or no HEAD
        // commit all fail.
        if (status.Detached || status.Branch is null || status.Oid is null)
        {
            return result.Fail("GIT_DETACHED_HEAD",
                "Restore failed: the project is not on a branch. Check out a branch first.");
        }

        // Resolved after the status check, so a bad ref is reported only for a project that could
        // be restored.
        if (!TryResolveCommit(context, refToken, result, out string sha))
        {
            return result;
        }

        bool savedFirst = false;
        if (status.Entries.Count > 0)
        {
            // Without force, uncommitted changes stop the restore, and the dirty paths are
            // returned under "files".
            if (!force)
            {
                return result.Fail("GIT_DIRTY_WORKTREE",
                    $"Restore failed: {status.Entries.Count} file(s) have uncommitted changes. " +
                    "Commit them first, or send force=true to commit them before restoring.",
                    new JsonObject
                    {
                        ["files"] = new JsonArray(status.Entries
                            .Select(e => (JsonNode)e.Path).ToArray())
                    });
            }

            // With force, the changes are committed first, so they remain in history and the
            // restore can be undone.
            GitResult saved = GitHelper.StageAndCommit(context,
                "Save uncommitted changes before restoring " + Shorten(sha),
                RequestingAuthor());
            if (!saved.Success)
            {
                return FailGit(result, "Restore failed", saved);
            }
            savedFirst = true;
        }

        // Rebuilds the work tree from the target commit's content; the branch and its history are
        // not moved.
        GitResult restore = GitHelper.RestoreTree(context, sha);
        if (!restore.Success)
        {
            // A failure rolls the work tree back to HEAD, which after a forced save is the save
            // commit.
            return FailRestore(result, context, restore);
        }

        string subjectAtTarget = ReadSubject(context, sha);
        // Default message, e.g. "Restore to abc1234 (Add sensor)", or just "Restore to abc1234"
        // when the subject could not be read.
        string message = string.IsNullOrWhiteSpace(customMessage)
            ? "Restore to " + Shorten(sha) + (string.IsNullOrEmpty(subjectAtTarget) ? "" : " (" + subjectAtTarget + ")")
            : customMessage;
        GitResult committed = GitHelper.StageAndCommit(context, message, RequestingAuthor());
        if (!committed.Success)
        {
            return FailRestore(result, context, committed);
        }

        // StageAndCommit returns "Nothing to commit." when the tree already matched the target, so
        // no new commit was made.
        bool newCommit = !string.Equals(committed.Output, "Nothing to commit.", StringComparison.Ordinal);

        bool reloaded = false;
        if (string.Equals(ActiveProject, projectName, StringComparison.OrdinalIgnoreCase))
        {
            // An active project is reloaded so the running entities follow the restored files; a
            // failed reload is reported, but the commit stays.
            CommandResult loadResult = LoadProject(projectName);
            if (!loadResult.Success)
            {
                return result.Fail(null, "Restored to " + Shorten(sha)
                    + ", but reloading the active project failed: " + loadResult.Message);
            }
            reloaded = true;
        }

        // Republished so the retained manifest and status show the new commit.
        PublishProjectManifestTopic(projectName);

        // Reads the new HEAD for the result; if the log fails, "head" is null.
        GitCommitRecord? head = GitOutputParser.ParseLog(
                GitHelper.Log(context, null, 0, 1, null,
                    GitLogFiles.None).Output ?? "", GitLogFiles.None)
            .FirstOrDefault();
        var root = new JsonObject
        {
            ["project"] = projectName,
            ["ref"] = refToken,
            ["restoredFrom"] = sha,
            ["branch"] = status.Branch,
            ["committed"] = newCommit,
            ["savedChanges"] = savedFirst,
            ["reloaded"] = reloaded,
            ["head"] = head is null ? null : (JsonNode)CommitNode(head)
        };

        result.Success = true;
        result.Message = root.ToJsonString(HistoryJsonOptions);
        return result;
    }

    private static CommandResult FailRestore(CommandResult result, ProjectGitContext context, GitResult failure)
    {
        // Roll the work tree back to HEAD before reporting the failure.
        GitResult rollback = GitHelper.ResetTreeToHead(context);
        // FailGit fills in the result's code and message from the original failure; a rollback
        // failure is only appended.
        FailGit(result, "Restore failed", failure);
        if (!rollback.Success)
        {
            result.Message += " Rolling the files back to HEAD also failed: "
                             + (rollback.Error ?? rollback.Output)?.Trim();
        }
        return result;
    }

    /// <summary>
    /// Commits every uncommitted change in a project on its current branch, using the
    /// stage-all + commit-if-dirty path. A clean project is a successful no-op.
    /// </summary>
    public static CommandResult ProjectCommit(string argument)
    {
        CommandResult result = new();
        // Only message is an option; every other word belongs to the project name.
        var (words, options) = ParseProjectArguments(argument, "message");
        if (words.Count < 1)
        {
            return result.Fail(null, "Usage: -projectCommit <project> [message=<text>]");
        }

        string projectName = string.Join(' ', words);
        options.TryGetValue("message", out string? customMessage);

        if (!TryOpenGitProject(projectName, result, out string projectPath))
        {
            return result;
        }

        var context = new ProjectGitContext(projectName, projectPath);
        GitResult statusResult = GitHelper.StatusV2(context);
        if (!statusResult.Success)
        {
            return FailGit(result, "Commit failed", statusResult);
        }
        GitStatusSnapshot status = GitOutputParser.ParseStatus(statusResult.Output);
        // A detached HEAD or no branch refuses to commit.
        if (status.Detached || status.Branch is null)
        {
            return result.Fail("GIT_DETACHED_HEAD",
                "Commit failed: the project is not on a branch. Check out a branch first.");
        }

        // Default commit message when none is given.
        string message = string.IsNullOrWhiteSpace(customMessage) ? "Save project files" : customMessage;
        // Stages everything and commits only if something changed; a clean project returns
        // "Nothing to commit.".
        GitResult committed = GitHelper.StageAndCommit(context, message, RequestingAuthor());
        if (!committed.Success)
        {
            return FailGit(result, "Commit failed", committed);
        }
        // "committed" is false for a clean project, and the result is still a success.
        bool newCommit = !string.Equals(committed.Output, "Nothing to commit.", StringComparison.Ordinal);

        GitCommitRecord? head = GitOutputParser.ParseLog(
                GitHelper.Log(context, null, 0, 1, null,
                    GitLogFiles.None).Output ?? "", GitLogFiles.None)
            .FirstOrDefault();
        var root = new JsonObject
        {
            ["project"] = projectName,
            ["branch"] = status.Branch,
            ["committed"] = newCommit,
            ["head"] = head is null ? null : (JsonNode)CommitNode(head)
        };

        result.Success = true;
        result.Message = root.ToJsonString(HistoryJsonOptions);
        return result;
    }

    private static JsonObject CommitNode(GitCommitRecord commit)
    {
        // Shared commit shape for the status, log, restore and commit JSON.
        var node = new JsonObject
        {
            ["sha"] = commit.Sha,
            ["short"] = commit.Short,
            ["parents"] = new JsonArray(commit.Parents.Select(p => (JsonNode)p).ToArray()),
            ["subject"] = commit.Subject,
            ["author"] = commit.Author,
            ["authorEmail"] = commit.AuthorEmail,
            ["date"] = commit.Date
        };

        // Real history always carries files (possibly empty); confirmations omit the key.
        if (commit.Files is not null)
        {
            // "files" appears only when the commit record carries a file list, e.g. from
            // ProjectLog's first pass.
            node["files"] = JsonSerializer.SerializeToNode(commit.Files, HistoryJsonOptions);
        }

        return node;
    }

    /// <summary>
    /// Splits a request into plain arguments and the <c>name=value</c> tokens listed in
    /// <paramref name="optionKeys"/> (case-insensitive, as every command word is).
    /// A <c>name=value</c> token with an unlisted <c>name</c> stays a plain argument.
    /// </summary>
    internal static (List<string> Words, Dictionary<string, string> Options) ParseProjectArguments(
        string? argument, params string[] optionKeys)
    {
        // Options are keyed case-insensitively, so "Limit=5" and "limit=5" both set limit.
        var words = new List<string>();
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(argument))
        {
            return (words, options);
        }

        // The tokenizer splits the trimmed argument; its handling of quotes decides which spaces
        // stay inside a token.
        foreach (string token in MqttCommandParser.TokenizeQuoted(argument.Trim()))
        {
            int equals = token.IndexOf('=');
            // equals > 0 means a token such as "=x" stays a word; only listed keys become options,
            // e.g. with keys ref and limit, "Demo limit=5 a=b" gives words [Demo, a=b] and options
            // {limit: 5}.
            if (equals > 0 && optionKeys.Contains(token[..equals], StringComparer.OrdinalIgnoreCase))
            {
                // The value keeps everything after the first '=', so "message=a=b" gives "a=b"; a
                // repeated key keeps its last value.
                options[token[..equals]] = token[(equals + 1)..];
            }
            else
            {
                words.Add(token);
            }
        }

        return (words, options);
    }

    /// <summary>
    /// Pulls the latest changes for a project and reloads it when it is active. A project
    /// and remote that have both diverged are reported as a conflict.
    /// </summary>
    public static CommandResult ProjectPull(string projectName)
    {
        CommandResult result = new CommandResult();

        // Trimmed and validated like LoadProject.
        projectName = projectName?.Trim();
        if (string.IsNullOrEmpty(projectName))
        {
            result.Success = false;
            result.Message = "Project name is required.";
            return result;
        }

        if (!TryValidateProjectName(projectName, out var validationError))
        {
            result.Success = false;
            result.Message = validationError;
            return result;
        }

        string projectPath = Path.Combine(ProjectsRoot!, projectName);
        if (!Directory.Exists(projectPath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found.";
            return result;
        }

        var context = new ProjectGitContext(projectName, projectPath);
        // Pull failures are classified from git's output; a conflict gets a fuller message saying
        // nothing was merged.
        var pullResult = GitHelper.Pull(context);
        if (!pullResult.Success)
        {
            string? type = ClassifyGitFailure(pullResult);
            // Other failure types keep git's error text after "Pull failed: ".
            string message = type == "GIT_CONFLICT"
                ? "Pull failed: this project and its remote have both changed, so a fast-forward is not possible. Nothing was merged. " + pullResult.Error?.Trim()
                : "Pull failed: " + pullResult.Error;
            return result.Fail(type, message);
        }

        if (string.Equals(ActiveProject, projectName, StringComparison.OrdinalIgnoreCase))
        {
            // An active project is reloaded after pulling, and the load result is returned in
            // place of the pull message.
            return LoadProject(projectName);
        }

        result.Success = true;
        result.Message = $"Pulled latest for project '{projectName}'.";
        // An inactive project only has its retained manifest and status republished.
        PublishProjectManifestTopic(projectName);
        return result;
    }

    /// <summary>
    /// Pushes the project's current branch to its remote.
    /// </summary>
    public static CommandResult ProjectPush(string projectName)
    {
        CommandResult result = new CommandResult();

        projectName = projectName?.Trim();
        if (string.IsNullOrEmpty(projectName))
        {
            result.Success = false;
            result.Message = "Project name is required.";
            return result;
        }

        if (!TryValidateProjectName(projectName, out var validationError))
        {
            result.Success = false;
            result.Message = validationError;
            return result;
        }

        string projectPath = Path.Combine(ProjectsRoot!, projectName);
        if (!Directory.Exists(projectPath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found.";
            return result;
        }

        // Git and the store are checked in separate steps here, with their own messages and no
        // error codes.
        if (!GitHelper.IsGitInstalled())
        {
            result.Success = false;
            result.Message = "Git is not installed on this system.";
            return result;
        }

        var context = new ProjectGitContext(projectName, projectPath);
        if (!GitHelper.HasProjectGitStore(projectName))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' is not a git repository.";
            return result;
        }

        // A detached HEAD has no branch to publish, and a bare push from it would be ambiguous
        // about what it is publishing.
        var branchResult = GitHelper.StatusV2(context);
        // Parsed from the status output, or from "" if there is none; only a detached state stops
        // the push.
        GitStatusSnapshot currentBranch = GitOutputParser.ParseStatus(branchResult.Output ?? "");
        if (currentBranch.Detached)
        {
            return result.Fail("GIT_DETACHED_HEAD", "Push failed: the project is on a detached commit, not a branch. Check out a branch first.");
        }

        var pushResult = GitHelper.Push(context);
        if (!pushResult.Success)
        {
            // Push failures are classified from git's text, e.g. GIT_NO_UPSTREAM when there is no
            // push destination.
            return result.Fail(ClassifyGitFailure(pushResult),
                "Push failed: " + (pushResult.Error ?? pushResult.Output));
        }

        result.Success = true;
        result.Message = $"Pushed latest for project '{projectName}'.";
        // Republished so the status shows the new ahead and behind counts.
        PublishProjectManifestTopic(projectName);
        return result;
    }

    /// <summary>
    /// The snapshot of a project's repository and committed state, returned synchronously
    /// and published on the project's status topic.
    /// <para>
    /// A project that has never been committed is <i>not</i> an error: it is reported with
    /// no HEAD and no commits.
    /// </para>
    /// </summary>
    public static CommandResult ProjectStatus(string projectName)
    {
        CommandResult result = new CommandResult();

        projectName = projectName?.Trim();
        if (string.IsNullOrEmpty(projectName))
        {
            result.Success = false;
            result.Message = "Project name is required.";
            return result;
        }

        if (!TryValidateProjectName(projectName, out var validationError))
        {
            result.Success = false;
            result.Message = validationError;
            return result;
        }

        string projectPath = Path.Combine(ProjectsRoot!, projectName);
        if (!Directory.Exists(projectPath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found.";
            return result;
        }

        try
        {
            // Reads the same number of commits as the status topic, so the returned and published
            // JSON match.
            var git = ReadGitSnapshot(projectName, projectPath, StatusCommitCount);
            string payload = BuildProjectStatusJson(projectName, git);

            // The same payload is published as retained and returned as the message.
            PublishRetainedProjectTopic($"$SYS/Calrorel/Projects/{projectName}/status", payload);
            result.Success = true;
            result.Message = payload;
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
    /// Returns a structured manifest of what the project contains together with its Git state,
    /// and publishes it with the project status.
    /// </summary>
    public static CommandResult ProjectManifest(string projectName)
    {
        CommandResult result = new CommandResult();

        projectName = projectName?.Trim();
        if (string.IsNullOrEmpty(projectName))
        {
            result.Success = false;
            result.Message = "Project name is required.";
            return result;
        }

        if (!TryValidateProjectName(projectName, out var validationError))
        {
            result.Success = false;
            result.Message = validationError;
            return result;
        }

        string projectPath = Path.Combine(ProjectsRoot!, projectName);
        if (!Directory.Exists(projectPath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found.";
            return result;
        }

        try
        {
            // One snapshot serves both the manifest and the status, as in
            // PublishProjectManifestTopic.
            var git = ReadGitSnapshot(projectName, projectPath, StatusCommitCount);
            string manifest = BuildProjectManifestJson(projectName, projectPath, git);
            PublishRetainedProjectTopic($"$SYS/Calrorel/Projects/{projectName}/manifest", manifest);
            // The status topic is refreshed too, so a manifest request also moves the status
            // sequence on by 1.
            PublishProjectStatusTopic(projectName, git);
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
    /// Called by command handlers after an entity mutation inside an active project.
    /// Writes the new state to the correct .lotnb file and creates a git commit.
    /// </summary>
    public static void WriteBackAndCommit(string entityType, string entityName, string entityContent, bool isRemoval = false)
    {
        // Returns quietly in standalone mode: entity edits then only change memory.
        if (ActiveProject is null || ActiveProjectPath is null)
        {
            // Standalone mode — no project dir, no git.
            return;
        }

        // Without git the notebook files are not updated either, because write-back and commit
        // always go together here.
        if (!GitHelper.IsGitInstalled())
        {
            // Git not available; skip write-back and commit.
            return;
        }

        try
        {
            // Makes sure a store exists before committing, so a project added without git can
            // start its history later.
            EnsureProjectGitStore(ActiveProject, ActiveProjectPath);
            var context = new ProjectGitContext(ActiveProject, ActiveProjectPath);

            // Removal order: drop the cells, commit, then forget the ledger record, so the commit
            // includes the file change.
            if (isRemoval)
            {
                RemoveEntityFromProject(entityType, entityName);
                GitHelper.StageAndCommit(context, FormatEntityCommitSubject("Remove", entityType, entityName), RequestingAuthor());
                ForgetOwnedEntity(NormalizeOwnershipType(entityType), entityName);
            }
            else
            {
                // Update order: write the cell, commit, then record the entity's new file and cell
                // in the ledger, which can change when a new cell is appended.
                WriteEntityToProject(entityType, entityName, entityContent);
                GitHelper.StageAndCommit(context, FormatEntityCommitSubject("Update", entityType, entityName), RequestingAuthor());
                RefreshOwnershipAfterWrite(entityType, entityName);
            }

            // Re-publish manifest after commit so the tree view reflects the new state.
            PublishProjectManifestTopic(ActiveProject);
        }
        catch (Exception ex)
        {
            // Errors are logged and not thrown, so the calling command still succeeds with its
            // in-memory change.
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                "WriteBackAndCommit", $"Failed to write back and commit {entityType} '{entityName}': {ex.Message}",
                "Error: {ErrorMessage}", ex.Message);
        }
    }

    /// <summary>
    /// Invokes a handler's AddXxx or RemoveXxx method via reflection.
    /// </summary>
    private static CommandResult InvokeHandler(string nameSpace, string handlerName, string methodName, string argument)
    {
        try
        {
            // Type.GetType with a namespace-qualified name and no assembly name searches only the
            // calling assembly and the core library.
            Type? handlerType = Type.GetType($"{nameSpace}.{handlerName}");
            if (handlerType is null)
            {
                return new CommandResult { Success = false, Message = $"Handler '{handlerName}' not found." };
            }

            // Only public static methods are found; a missing one is a failed result, not an
            // exception.
            var method = handlerType.GetMethod(methodName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (method is null)
            {
                return new CommandResult { Success = false, Message = $"Method '{methodName}' not found." };
            }

            var paramInfo = method.GetParameters();
            // Methods with no parameters are called without the argument; any other is called with
            // the argument as its single value.
            object? invoked = paramInfo.Length == 0
                ? method.Invoke(null, null)
                : method.Invoke(null, new object[] { argument ?? string.Empty });

            // A CommandResult from the handler is returned as it is.
            if (invoked is CommandResult cr)
            {
                return cr;
            }

            // Any other return, including null from a void method, counts as success with the
            // argument echoed as the message.
            return new CommandResult { Success = true, Message = argument };
        }
        catch (Exception ex)
        {
            // Reflection wraps handler exceptions, so the inner message, when present, is what the
            // caller sees.
            string message = ex.InnerException?.Message ?? ex.Message;
            return new CommandResult { Success = false, Message = message };
        }
    }

    /// <summary>
    /// Outcome of a teardown: the entities left running, and whether both the rule file and the
    /// ledger were saved.
    /// </summary>
    private sealed class ProjectTeardownResult
    {
        /// <summary>
        /// Project entities teardown could not remove, one "type &apos;name&apos;: reason" per
        /// entry. A non-empty list means the unload is incomplete: the project still runs.
        /// </summary>
        public List<string> Failures { get; } = new List<string>();

        /// <summary>
        /// True once the permission rules and the ownership ledger were both persisted after teardown.
        /// </summary>
        public bool Persisted { get; set; } = true;
    }

    /// <summary>
    /// Clears project-owned entity collections (actions, models, routes, agents, rules, python, panels, themes, Things)
    /// from memory ahead of loading a new project or unloading the current one.
    /// </summary>
    private static ProjectTeardownResult ClearProjectEntities()
    {
        // Tears down the active project's entities and clears pending dependencies; with no active
        // project only the pending items are cleared.
        return ClearProjectEntities(ActiveProject);
    }

    private static ProjectTeardownResult ClearProjectEntities(string? projectName)
    {
        // Uses the variant that clears pending dependencies and keeps nothing.
        return ClearProjectEntities(projectName, true);
    }

    /// <summary>
    /// Removes the entities a project declared. When a later project that owns the same entity
    /// already loaded it (<paramref name="keep"/>), the old project's copy is left alone: that
    /// copy is the same thing, not a leftover, and removing it now would take the actions out
    /// from under a handler the new project's <c>@setAction</c> just re-enabled.
    /// </summary>
    private static ProjectTeardownResult ClearProjectEntities(
        string? projectName,
        bool clearPendingDependencies,
        ISet<string>? keep = null)
    {
        // Persisted starts true and is lowered only if a save fails.
        var teardown = new ProjectTeardownResult();
        // With no project there is nothing owned to remove; pending dependencies are still cleared
        // if requested.
        if (string.IsNullOrEmpty(projectName))
        {
            if (clearPendingDependencies)
            {
                DependencyManager.ClearAllPending();
            }
            return teardown;
        }

        // Names are captured before any removal, because removal drops ledger records and the
        // retraction step needs the full list.
        var snapshot = SnapshotProjectEntities(projectName);
        // Captured before removal as the rollback copy: if the ledger save fails, these entries
        // are all put back.
        var ownedEntities = EntityOwnershipStore.OwnedBy(projectName)
            .Where(owned => !Kept(owned.Item1, owned.Item2))
            .ToList();
        // Entities the project declared but teardown could not stop: their ledger records
        // stay, so the project can still find and remove them later.
        var stillRunning = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Kept entities count as still running, so their ledger records and retained topics stay.
        if (keep is not null)
        {
            stillRunning.UnionWith(keep);
        }

        // Things are removed in passes: a Thing held by another is retried once its holder is gone.
        foreach (var (thingName, thingResult) in RemoveProjectThings(EnumerateOwnedFor("thing")))
        {
            // A Thing that could not be removed after every pass is recorded as a failure and
            // stays in the ledger.
            Failed("thing", thingName, "RemoveThing", thingResult);
        }

        foreach (var t in EnumerateOwnedFor("theme"))
        {
            // A theme that is no longer compiled is skipped, and its ledger record is then dropped
            // as removed.
            if (!ThemeHandler.CompiledThemes.ContainsKey(t))
            {
                continue;
            }

            Failed("theme", t, "RemoveTheme", ThemeHandler.RemoveTheme(t));
        }

        // Removal runs in reverse of load order: agents, then routes, actions, models, python and
        // panels, so each entity goes before anything it depends on.
        foreach (var n in EnumerateOwnedFor("agent"))
        {
            Failed("agent", n, "RemoveAgent", RouteHandler.RemoveAgent(n));
        }

        foreach (var n in EnumerateOwnedFor("route"))
        {
            // Removed through reflection, like the load; a "not found" result counts as already
            // removed.
            Failed("route", n, "RemoveRoute", InvokeHandler("TalroTix.Routes", "RouteHandler", "RemoveRoute", n));
        }

        foreach (var n in EnumerateOwnedFor("action"))
        {
            Failed("action", n, "RemoveAction", InvokeHandler("TalroTix.Actions", "ActionHandler", "RemoveAction", n));
        }

        foreach (var n in EnumerateOwnedFor("model"))
        {
            Failed("model", n, "RemoveModel", InvokeHandler("TalroTix.Models", "ModelHandler", "RemoveModel", n));
        }

        foreach (var n in EnumerateOwnedFor("python"))
        {
            Failed("python", n, "RemovePython", InvokeHandler("TalroTix.Python", "PythonExecutor", "RemovePython", n));
        }

        foreach (var n in EnumerateOwnedFor("panel"))
        {
            Failed("panel", n, "RemoveVisu", InvokeHandler("TalroTix.Visus", "VisusHandler", "RemoveVisu", n));
        }

        // Rules are removed through their own helper, which persists the rule file and adds its
        // failures to the same list.
        bool rulesOk = ClearProjectLoadedRules(projectName, teardown.Failures, keep);

        // A project rule that is still loaded after the rule removal above keeps its ledger
        // record and its published data.
        foreach (var (ownedType, ownedName, _) in EntityOwnershipStore.OwnedBy(projectName))
        {
            // A rule still compiled after the clear counts as still running, so it keeps its
            // ledger record and retained topic.
            if (string.Equals(ownedType, "rule", StringComparison.OrdinalIgnoreCase)
                && PermissionRules.CompiledScripts.Keys.Any(rule => string.Equals(rule, ownedName, StringComparison.OrdinalIgnoreCase)))
            {
                stillRunning.Add(TeardownKey(ownedType, ownedName));
            }
        }

        // Each project owns its recorded entities. Anything removed from memory no longer
        // belongs to a project afterward, whether this is an unload or a different-project load.
        foreach (var (type, name, _) in ownedEntities)
        {
            // Ledger records are dropped for everything not still running, which is how an entity
            // stops belonging to the project.
            if (!stillRunning.Contains(TeardownKey(type, name)))
            {
                EntityOwnershipStore.Remove(type, name);
            }
        }
        // A failed save puts back every captured entry, including entities already removed from
        // memory.
        bool ownershipSaved = PersistEntityOwnership();
        if (!ownershipSaved)
        {
            // Restore the full previous ledger, not only entries that still exist in memory:
            // stack-owned models may already have been removed but should remain project-owned.
            foreach (var (type, name, entry) in ownedEntities)
            {
                EntityOwnershipStore.Set(type, name, entry);
            }
        }
        // Projections are rebuilt whether or not the save succeeded, so they match whatever the
        // ledger now holds.
        RebuildOwnershipProjections();
        if (clearPendingDependencies)
        {
            DependencyManager.ClearAllPending();
        }
        // Retracts the retained topics of the removed entities only; still-running and kept ones
        // keep theirs.
        RetractEntitySysTopics(RemoveStillRunning(snapshot, stillRunning));
        PublishEntityOwnershipRetained();
        // Persisted is true only when both the rule file and the ledger were saved.
        teardown.Persisted = rulesOk && ownershipSaved;

        return teardown;

        // Tests a type and name against the keep set.
        bool Kept(string type, string name) => keep is not null && keep.Contains(TeardownKey(type, name));

        // Materialized into a list, so later ledger changes during teardown do not alter the loop.
        List<string> EnumerateOwnedFor(string type) =>
            EntityOwnershipStore.OwnedNames(projectName!, type)
                .Where(name => !Kept(type, name))
                .ToList();

        // Records one removal result: null, success, or a "not found" message counts as removed;
        // anything else keeps the entity running and adds "route 'Feed': reason" to the failures.
        void Failed(string type, string name, string operation, CommandResult? result)
        {
            LogTeardownResult(operation, result);
            if (result is null || result.Success || IsAlreadyRemoved(result))
            {
                return;
            }

            stillRunning.Add(TeardownKey(type, name));
            teardown.Failures.Add($"{type} '{name}': {TeardownDetail(result)}");
        }
    }

    /// <summary>
    /// Joins type and name with a colon, e.g. "action:Blink"; the sets using it compare
    /// case-insensitively.
    /// </summary>
    private static string TeardownKey(string? type, string? name) => $"{type}:{name}";

    /// <summary>
    /// Keys for every named entity the incoming project declares, so a teardown of the same
    /// project's leftovers leaves those alone and the load replaces them in place.
    /// </summary>
    private static HashSet<string> DeclaredTeardownKeys(string projectName, LotnbParseResult parseResult)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Include(string type, IEnumerable<LotEntity> entities)
        {
            foreach (LotEntity entity in entities)
            {
                if (!string.IsNullOrWhiteSpace(entity?.Name))
                {
                    keys.Add(TeardownKey(type, entity.Name));
                }
            }
        }
        Include("model", parseResult.Models);
        Include("action", parseResult.Actions);
        Include("route", parseResult.Routes);
        Include("agent", parseResult.Agents);
        Include("rule", parseResult.Rules);
        Include("python", parseResult.PythonScripts);
        Include("theme", parseResult.Themes);
        Include("panel", parseResult.Panels);
        // Things are kept by the names the ledger already records for the project, not by the
        // parse result.
        foreach (string thing in EntityOwnershipStore.OwnedNames(projectName, "thing"))
        {
            keys.Add(TeardownKey("thing", thing));
        }
        return keys;
    }

    private static bool IsAlreadyRemoved(CommandResult result)
    {
        // Any message containing "not found", in any case, means the entity was already gone.
        return result.Message?.Contains("not found", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static string TeardownDetail(CommandResult result)
    {
        // Joins the message with any errors not already present, e.g. message "Busy" and errors
        // ["Busy", "locked"] give "Busy; locked"; with nothing to show it returns "removal
        // failed".
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(result.Message))
        {
            parts.Add(result.Message.Trim());
        }
        if (result.Errors is not null)
        {
            parts.AddRange(result.Errors
                .Where(error => !string.IsNullOrWhiteSpace(error) && !parts.Contains(error.Trim()))
                .Select(error => error.Trim()));
        }

        return parts.Count > 0 ? string.Join("; ", parts) : "removal failed";
    }

    private static ProjectEntitySnapshot RemoveStillRunning(ProjectEntitySnapshot snapshot, HashSet<string> stillRunning)
    {
        // Removes still-running names from the snapshot in place and returns the same object.
        if (stillRunning.Count == 0)
        {
            return snapshot;
        }

        // Entities that keep running keep their $SYS data on the bus.
        snapshot.Actions.RemoveAll(name => stillRunning.Contains(TeardownKey("action", name)));
        snapshot.Models.RemoveAll(name => stillRunning.Contains(TeardownKey("model", name)));
        snapshot.Routes.RemoveAll(name => stillRunning.Contains(TeardownKey("route", name)));
        snapshot.Agents.RemoveAll(name => stillRunning.Contains(TeardownKey("agent", name)));
        snapshot.PythonScripts.RemoveAll(name => stillRunning.Contains(TeardownKey("python", name)));
        snapshot.Panels.RemoveAll(name => stillRunning.Contains(TeardownKey("panel", name)));
        snapshot.ProjectRules.RemoveAll(name => stillRunning.Contains(TeardownKey("rule", name)));
        snapshot.Things.RemoveAll(name => stillRunning.Contains(TeardownKey("thing", name)));
        return snapshot;
    }

    private static bool ClearProjectLoadedRules()
    {
        // Active project, no failure list, nothing kept.
        return ClearProjectLoadedRules(ActiveProject, null, null);
    }

    /// <summary>
    /// Removes the project's non-built-in rules, persists the rule set and drops their ledger records.
    /// </summary>
    private static bool ClearProjectLoadedRules(string? projectName, List<string>? failures, ISet<string>? keep = null)
    {
        // Selects the project's rule entries, leaving out kept ones; no project means no rules.
        var ownedRules = string.IsNullOrEmpty(projectName)
            ? new List<(string, string, EntityOwnershipEntry)>()
            : EntityOwnershipStore.OwnedBy(projectName)
                .Where(owned => string.Equals(owned.Item1, "rule", StringComparison.OrdinalIgnoreCase))
                .Where(owned => keep is null || !keep.Contains(TeardownKey(owned.Item1, owned.Item2)))
                .Select(owned => (owned.Item1, owned.Item2, owned.Item3))
                .ToList();

        if (ownedRules.Count > 0)
        {
            var removed = new List<(string, string, EntityOwnershipEntry)>();
            foreach (var owned in ownedRules)
            {
                string ruleName = owned.Item2;
                // A rule that cannot be removed gets a reason: built-in, or still loaded after the
                // attempt.
                if (PermissionRules.RemoveNonBuiltInRule(ruleName))
                {
                    removed.Add(owned);
                }
                else
                {
                    string reason = PermissionRules.IsBuiltInRule(ruleName)
                        ? "it is a built-in rule and cannot be removed"
                        : "it is still loaded after removal";
                    failures?.Add($"rule '{ruleName}': {reason}");
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                        "ClearProjectEntities", $"RemoveRule failed: rule '{ruleName}' {reason}",
                        "Operation: {Operation}", "RemoveRule");
                }
            }

            // Only rules actually removed go on to have their ledger records dropped.
            ownedRules = removed;
            // The routing map is rebuilt only when there were owned rules to try.
            ScriptManager.RebuildTopicRoutingMap();
        }

        // The rule file is persisted even when the project owned no rules; if that fails, the
        // ledger is left untouched.
        if (!PermissionRules.PersistCurrentRules())
        {
            return false;
        }

        foreach (var (type, name, _) in ownedRules)
        {
            EntityOwnershipStore.Remove(type, name);
        }

        // A failed ledger save puts the removed rule records back.
        if (!PersistEntityOwnership())
        {
            foreach (var (type, name, entry) in ownedRules)
            {
                EntityOwnershipStore.Set(type, name, entry);
            }
            return false;
        }

        RebuildOwnershipProjections();
        PublishEntityOwnershipRetained();
        return true;
    }

    /// <summary>
    /// Loads the project's Things unit by unit, records their ownership and fills the Thing load report.
    /// </summary>
    private static void LoadProjectThings(
        string projectName,
        string projectPath,
        LotnbParseResult parseResult,
        List<string> loadErrors,
        ProjectThingLoadReport report)
    {
        // A project without Thing cells adds nothing to the report.
        if (parseResult.Things.Count == 0)
        {
            return;
        }

        // Permission is checked once for the requesting user; if denied, every unit is skipped and
        // listed as failed.
        string? thingDenial = ThingCreationDenial();
        // Thing cells are grouped into units, and each unit is added in one call.
        foreach (LotEntity unit in LotnbParser.GroupThingUnits(parseResult.Things))
        {
            if (thingDenial != null)
            {
                loadErrors.Add($"⚠ [Thing] {unit.Name}: skipped — {thingDenial}.");
                report.Failed.Add(new ProjectThingLoadFailure(unit.Name, "skipped — " + thingDenial));
                continue;
            }

            // Adds through the current Thing runtime with the requesting user or "root" as actor
            // and the project name as owner.
            ThingOperationResult added = ThingRuntime.Invoke().AddThings(
                unit.Content, ThingActor(), null, CommandSurfaces.Cli, false, projectName, null);
            if (!added.Success)
            {
                // Error messages are joined with "; "; with no errors the result message is used.
                string detail = added.Errors.Count > 0
                    ? string.Join("; ", added.Errors.Select(error => error.Message))
                    : added.Message;
                loadErrors.Add($"Thing '{unit.Name}': {detail}");
                report.Failed.Add(new ProjectThingLoadFailure(unit.Name, detail));
                continue;
            }

            report.Loaded.AddRange(added.Things);
            report.Plan.AddRange(added.Plan);
            // Each Thing the unit added is recorded with the unit's source file and cell index, so
            // Things from one unit share a location.
            foreach (string thingName in added.Things)
            {
                RecordLoadedOwnership(projectName, projectPath, "thing", new LotEntity
                {
                    EntityType = LotEntityType.Thing,
                    Name = thingName,
                    Content = unit.Content,
                    SourceFile = unit.SourceFile,
                    CellIndex = unit.CellIndex
                });
            }
        }

        ThingListResult? listed = TryListThings();
        // Thing kinds are looked up once the whole load has finished; without a listing, templates
        // and roots stay 0.
        Dictionary<string, string>? kinds = listed?.Things
            .ToDictionary(thing => thing.Name, thing => thing.Kind, StringComparer.Ordinal);
        if (kinds is null)
        {
            return;
        }

        foreach (string thingName in report.Loaded)
        {
            if (kinds.TryGetValue(thingName, out string? kind))
            {
                // Kind "template" counts as a template; any other kind counts as a root.
                if (kind == "template")
                {
                    report.Templates++;
                }
                else
                {
                    report.Roots++;
                }
            }
        }
    }

    /// <summary>
    /// Removes the project's Things, retrying the ones that failed for as long as each pass makes progress.
    /// Returns the Things that could not be removed.
    /// </summary>
    private static List<(string Name, CommandResult Result)> RemoveProjectThings(List<string> names)
    {
        // Each pass retries only the Things that failed. Example [A, B, C]: A fails because B
        // holds it, B and C are removed, so [A] is retried and then removed.
        while (names.Count > 0)
        {
            var results = names.Select(name => (name, result: RemoveProjectThing(name))).ToList();
            List<string> remaining = results.Where(entry => !entry.result.Success).Select(entry => entry.name).ToList();
            foreach (var (_, succeeded) in results.Where(entry => entry.result.Success))
            {
                LogTeardownResult("RemoveThing", succeeded);
            }
            // A pass that removes nothing ends the loop and returns that pass's failures.
            if (remaining.Count == names.Count)
            {
                return results.Where(entry => !entry.result.Success).ToList();
            }
            names = remaining;
        }
        // Every Thing was removed.
        return [];
    }

    private static CommandResult RemoveProjectThing(string name)
    {
        ThingOperationResult result = ThingRuntime.Invoke().RemoveThing(
            name,
            ThingActor(),
            null,
            CommandSurfaces.Cli,
            null);
        // Copies the Thing result into a CommandResult, keeping only non-blank error messages.
        return new CommandResult
        {
            Success = result.Success,
            Message = result.Message,
            Errors = result.Errors.Select(error => error.Message).Where(text => !string.IsNullOrWhiteSpace(text)).ToList()
        };
    }

    /// <summary>
    /// Settable factory, called on each use, so every call reaches whatever runtime is current.
    /// </summary>
    internal static Func<ThingManager> ThingRuntime { get; set; } = () => ThingManager.Shared;

    private static string ThingActor()
    {
        string actor = CurrentRequestingUser;
        // With no requesting user the actor is "root".
        return string.IsNullOrWhiteSpace(actor) ? "root" : actor;
    }

    private static ThingListResult? TryListThings()
    {
        try
        {
            // Without a base path, no Thing listing is attempted.
            if (string.IsNullOrWhiteSpace(StationRuntime.CFBasePath))
            {
                return null;
            }
            return ThingRuntime.Invoke().ListThings();
        }
        catch (Exception ex)
        {
            // The Thing runtime is not yet started (early startup or a test without it).
            Serilog.Log.Debug(ex, "Thing library is unavailable; the entity manifest omits Things.");
            return null;
        }
    }

    private static string? ThingCreationDenial()
    {
        // With no requesting user nothing is denied; an unknown user or one without
        // ThingManagementCreation gets a denial message.
        string actor = CurrentRequestingUser;
        if (string.IsNullOrWhiteSpace(actor))
        {
            return null;
        }

        var user = MQTTUsers.GetUserByUsername(actor);
        return user is not null && PermissionRules.CheckPermission(OperationType.ThingManagementCreation, user, null, null, null) ? null
            : $"user '{actor}' lacks ThingManagementCreation";
    }

    private static string? AgentCreationDenial()
    {
        // Same rule as for Things, with AgentManagementCreation.
        string actor = CurrentRequestingUser;
        if (string.IsNullOrWhiteSpace(actor))
        {
            return null;
        }

        var user = MQTTUsers.GetUserByUsername(actor);
        return user is not null && PermissionRules.CheckPermission(OperationType.AgentManagementCreation, user, null, null, null) ? null
            : $"user '{actor}' lacks AgentManagementCreation";
    }

    /// <summary>
    /// Snapshots the entity names the ownership ledger records for a project, so removing it
    /// can retract exactly what it contributed to the live broker collections.
    /// </summary>
    private static ProjectEntitySnapshot SnapshotProjectEntities()
    {
        // Snapshot for the active project.
        return SnapshotProjectEntities(ActiveProject);
    }

    private static ProjectEntitySnapshot SnapshotProjectEntities(string? projectName)
    {
        var snapshot = new ProjectEntitySnapshot();
        if (string.IsNullOrEmpty(projectName))
        {
            return snapshot;
        }

        foreach (var (type, name, _) in EntityOwnershipStore.OwnedBy(projectName))
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            // Types are compared in lowercase; theme entries and unknown types are left out.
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
                case "python":
                    snapshot.PythonScripts.Add(name);
                    break;
                case "panel":
                    snapshot.Panels.Add(name);
                    break;
                case "rule":
                    snapshot.ProjectRules.Add(name);
                    break;
                case "thing":
                    snapshot.Things.Add(name);
                    break;
            }
        }

        return snapshot;
    }

    /// <summary>
    /// When a project load brings its own entity that has the same name as one already running
    /// standalone, remove the standalone one first so RegisterAction doesn't create a
    /// duplicate subscription and so the project version wins.
    /// </summary>
    private static void RemoveStandaloneShadowedBy(LotnbParseResult parseResult)
    {
        // Any action in memory with a name the project declares (case-insensitive) is removed,
        // whoever owned it.
        if (parseResult.Actions.Count > 0)
        {
            var standaloneActions = ActionHandler.SnapshotActions()
                .Where(a => !a.IsRouteEvent && !string.IsNullOrWhiteSpace(a.Name))
                .Select(a => a.Name!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var entity in parseResult.Actions)
            {
                if (standaloneActions.Contains(entity.Name))
                {
                    // Removal failures are only logged; the project's actions are registered
                    // anyway.
                    LogTeardownResult("RemoveAction", ActionHandler.RemoveAction(entity.Name));
                }
            }
        }

        if (parseResult.Models.Count > 0)
        {
            var standaloneModels = ModelHandler.SnapshotModels()
                .Where(m => !string.IsNullOrWhiteSpace(m.Name))
                .Select(m => m.Name!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var entity in parseResult.Models)
            {
                // Custom models can stack; pull each standalone instance until none remain
                // under this name so a file that redefines a model name really takes over.
                while (standaloneModels.Contains(entity.Name) && ModelHandler.RemoveModel(entity.Name).Success)
                {
                    // Re-read after each removal, because removing one instance can leave another
                    // with the same name; the loop stops when the name is gone or a removal fails.
                    standaloneModels = ModelHandler.SnapshotModels()
                        .Where(m => !string.IsNullOrWhiteSpace(m.Name))
                        .Select(m => m.Name!)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                }
            }
        }
    }

    /// <summary>
    /// Logs teardown operations that reported failure. Logging-only: the unload proceeds
    /// either way.
    /// </summary>
    private static void LogTeardownResult(string operation, CommandResult? result)
    {
        // Null and successful results are not logged.
        if (result is null || result.Success)
        {
            return;
        }

        string detail = result.Message;
        if (result.Errors is not null && result.Errors.Count > 0)
        {
            // Joins the message and errors, skipping blank entries, e.g. "Busy; locked".
            detail = string.Join("; ", new[] { result.Message }.Concat(result.Errors)
                .Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
            "ClearProjectEntities", $"{operation} failed: {detail}",
            "Operation: {Operation}", operation);
    }

    /// <summary>
    /// Clears the retained $SYS topics of the project's actions, models, routes, agents,
    /// rules, panels and Things.
    /// </summary>
    private static void RetractEntitySysTopics(ProjectEntitySnapshot? snapshot)
    {
        // A null snapshot retracts nothing.
        if (snapshot is null)
        {
            return;
        }

        foreach (string name in snapshot.Actions)
        {
            // Each listed name's retained topic is cleared with an empty payload.
            RetractSysTopic($"$SYS/Calrorel/Actions/{name}");
        }

        foreach (string name in snapshot.Models)
        {
            RetractSysTopic($"$SYS/Calrorel/Models/{name}");
        }

        foreach (string name in snapshot.Routes)
        {
            RetractSysTopic($"$SYS/Calrorel/Routes/{name}");
        }

        foreach (string name in snapshot.Agents)
        {
            // Clear the agent's retained definition topic.
            RetractSysTopic(AgentTopics.Definition(name));
        }

        foreach (string name in snapshot.ProjectRules)
        {
            RetractSysTopic($"$SYS/Calrorel/Rules/{name}");
        }

        foreach (string name in snapshot.Panels)
        {
            RetractSysTopic($"$SYS/Calrorel/Visus/{name}");
        }

        foreach (string name in snapshot.Things)
        {
            // Each Thing has three retained topics (source, tree and status), and all three are
            // cleared.
            RetractSysTopic(ThingSysPublisher.SourceTopic(name));
            RetractSysTopic(ThingSysPublisher.TreeTopic(name));
            RetractSysTopic(ThingSysPublisher.StatusTopic(name));
        }

    }

    private static void RetractSysTopic(string topic)
    {
        // Blank topics are skipped.
        if (string.IsNullOrWhiteSpace(topic))
        {
            return;
        }

        // Empty retained payload, as in ClearRetainedProjectTopic, using the same internal client
        // id.
        StationRuntime.SendPublishOfTopic(topic, string.Empty, InternalMqttClientId, 0, true);
    }

    /// <summary>
    /// Clears all user-defined actions, models, routes, themes, rules, python, panels.
    /// </summary>
    [Obsolete("Use ClearProjectEntities — themes and built-in rules are broker-global.")]
    private static void ClearAllEntities()
    {
        // Forwards to the active-project teardown, which leaves themes not owned by the project
        // and built-in rules in place.
        ClearProjectEntities();
    }
}
