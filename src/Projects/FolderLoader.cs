/*
 * Imports LoT entities from every .lotnb notebook and legacy .lot file under a folder that must
 * resolve inside the broker's projects directory. LoadFolder first checks the requested folder
 * with TryResolveUnderProjectsRoot. It then walks the folder with EnumerateLotFiles, reads each
 * file through TryReadJailedFileContent and parses it with LotnbParser. Agents and Things the
 * requesting user may not create are dropped, the rest are sorted by dependency, and each goes to
 * its add handler. Every containment check compares symlink-resolved paths from ResolveRealPath
 * against the root from AllowedLoadFolderRoot, which is cached per base path under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TalroTix.Commands;
using TalroTix.Station;
using TalroTix.Users;
using TalroTix.Rules;

namespace TalroTix.Projects
{
    /// <summary>
    /// Loads ALL .lot files from a folder and imports all entities in one pass.
    /// Dependency order: Model → Action → Route → Agent → Rule → Thing (Python, Theme and Panel are skipped).
    /// </summary>
    public static class FolderLoader
    {
        /// <summary>
        /// Cached lexical projects root. It is valid only while the base path equals
        /// _projectsRootCacheBase, so a change of StationRuntime.CFBasePath forces a recompute.
        /// </summary>
        private static string? _projectsRootCache;
        /// <summary>
        /// The base path the cache was built from, compared ordinally; null means nothing is cached
        /// yet.
        /// </summary>
        private static string? _projectsRootCacheBase;
        /// <summary>
        /// Guards both cache fields so the base and root are always read and written as a pair.
        /// </summary>
        private static readonly object ProjectsRootGate = new();

        /// <summary>
        /// Optional test hook that fires immediately before
        /// <see cref="TryReadJailedFileContent"/> opens a vetted file. Used by
        /// jail-escape tests to deterministically model a TOCTOU race (the file
        /// is swapped to a symlink escape after the jail validation but before
        /// the <see cref="FileStream"/> open, and the post-open re-validation
        /// must refuse it). Always null in production.
        /// </summary>
        internal static Action<string>? BeforeOpenJailedFileForTests;

        // ──────────────────────────────────────────────────────────────────────
        // Public entry point
        // ──────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Loads every .lot (LoTnb + legacy) file found in <paramref name="folderPath"/>,
        /// parses all entities, imports them in dependency order, and returns a
        /// summary <see cref="CommandResult"/> with counts and any warnings.
        /// <paramref name="folderPath"/> is limited to the broker <c>projects/</c> directory
        /// (see <see cref="AllowedLoadFolderRoot"/>); path traversal, UNC and extended-path
        /// forms are rejected before <see cref="Path.GetFullPath"/> runs.
        /// </summary>
        public static CommandResult LoadFolder(string folderPath)
        {
            // One CommandResult collects everything: per-file skip and parse warnings, per-entity
            // ✓ lines, per-entity errors and the final summary message.
            var result = new CommandResult();

            if (string.IsNullOrWhiteSpace(folderPath))
            {
                result.Success = false;
                result.Message = "Folder path is required.";
                return result;
            }

            // The jail check runs before Directory.Exists, so the "Folder not found" message can
            // only be produced for paths that already resolved under projects/.
            if (!TryResolveUnderProjectsRoot(folderPath, out var resolved, out var jailReason))
            {
                result.Success = false;
                result.Message = jailReason;
                // The raw input is rendered through ToProjectsRelativeDisplay, so even a refused
                // absolute path is reported as a projects/… name rather than echoed back.
                result.EntityName = ToProjectsRelativeDisplay(folderPath);
                return result;
            }

            // From here on folderPath is the symlink-resolved, separator-trimmed path returned by
            // the jail check, not the caller's string.
            folderPath = resolved;

            var displayFolder = ToProjectsRelativeDisplay(folderPath);

            if (!Directory.Exists(folderPath))
            {
                result.Success = false;
                result.Message = $"Folder not found: {displayFolder}";
                result.EntityName = displayFolder;
                return result;
            }

            result.EntityName = displayFolder;

            var allEntities = new List<LotEntity>();
            int filesProcessed = 0;

            // Recursive scan under projects/: symlink file targets are re-jailed by
            // TryResolveUnderProjectsRoot + ResolveRealPath; Directory symlinks/junctions
            // are skipped (never followed) to avoid cycles / jail-tail desync during enumeration.
            foreach (var lotnbPath in EnumerateLotFiles(folderPath, "*.lotnb", result))
            {
                // The display name is computed from the resolved file path and is used in every
                // warning for this file.
                var lotnbDisplay = ToProjectsRelativeDisplay(lotnbPath);
                // EnumerateLotFiles already jailed this path, but TryReadJailedFileContent checks
                // it again around the actual open. A file swapped between enumeration and read is
                // reported as skipped instead of being read.
                if (!TryReadJailedFileContent(lotnbPath, out var content, out var readSkipReason))
                {
                    result.Warnings.Add($"⚠ skipped '{lotnbDisplay}': {readSkipReason}");
                    continue;
                }

                try
                {
                    // Only the file name, not the full path, is handed to the parser.
                    var parsed = LotnbParser.ParseJson(content, Path.GetFileName(lotnbPath));
                    CollectEntities(allEntities, parsed, result);

                    // Parser errors do not fail the load. They become warnings, and
                    // SanitizeParserMessage replaces any message that contains a root path with
                    // "parse error".
                    foreach (var err in parsed.Errors)
                        result.Warnings.Add($"⚠ {Path.GetFileName(lotnbPath)}: {SanitizeParserMessage(err)}");

                    // A file counts as processed only if parsing and collection finished without
                    // throwing; skipped or failed files are not counted.
                    filesProcessed++;
                }
                catch (Exception ex)
                {
                    // The exception goes only to the log; the user-facing warning carries just the
                    // display name and "parse error".
                    Serilog.Log.Warning(ex, "FolderLoader failed to parse notebook {Display}", lotnbDisplay);
                    result.Warnings.Add($"⚠ Could not parse '{lotnbDisplay}': parse error");
                }
            }

            // Legacy .lot files are scanned in a second full walk of the tree, after all .lotnb
            // files, so notebook entities come first within each entity type.
            foreach (var lotPath in EnumerateLotFiles(folderPath, "*.lot", result))
            {
                var lotDisplay = ToProjectsRelativeDisplay(lotPath);
                if (!TryReadJailedFileContent(lotPath, out var lotContent, out var readSkipReason))
                {
                    result.Warnings.Add($"⚠ skipped '{lotDisplay}': {readSkipReason}");
                    continue;
                }

                try
                {
                    // A .lot file is plain LoT text, so it is wrapped as a one-element cell array,
                    // [{"kind":2,"language":"lot","value":…}], and goes through the same notebook
                    // parser. JsonSerializer escapes quotes and newlines in the content.
                    var wrappedJson = JsonSerializer.Serialize(new[]
                    {
                        new { kind = 2, language = "lot", value = lotContent }
                    });
                    var parsed = LotnbParser.ParseJson(wrappedJson, Path.GetFileName(lotPath));
                    CollectEntities(allEntities, parsed, result);

                    foreach (var err in parsed.Errors)
                        result.Warnings.Add($"⚠ {Path.GetFileName(lotPath)}: {SanitizeParserMessage(err)}");

                    filesProcessed++;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "FolderLoader failed to parse LoT file {Display}", lotDisplay);
                    result.Warnings.Add($"⚠ Could not parse '{lotDisplay}': parse error");
                }
            }

            // Zero processed files has two outcomes. If any warning mentions "skipped" (an
            // unreadable directory, a directory link, a jail reject or an unreadable file), the
            // load still reports success. Otherwise the folder simply had no matching files and
            // the load fails.
            if (filesProcessed == 0)
            {
                if (result.Warnings.Exists(w =>
                        w.Contains("skipped", StringComparison.OrdinalIgnoreCase)))
                {
                    result.Success = true;
                    result.EntityType = "FolderLoad";
                    result.Message =
                        $"0 file(s) processed under {displayFolder} (symlink / jail escapes were skipped)";
                    return result;
                }

                result.Success = false;
                result.Message = $"No .lot or .lotnb files found in: {displayFolder}";
                return result;
            }

            // Files were parsed but yielded no entities. This is a success with nothing to import,
            // and the permission filters and handlers are never reached.
            if (!allEntities.Any())
            {
                result.Success = true;
                result.EntityType = "FolderLoad";
                result.Message = $"{filesProcessed} file(s) processed | 0 entities found";
                return result;
            }

            // Both permission filters remove entities from allEntities before sorting, so denied
            // Agents and Things never reach a handler; each removal leaves one warning per entity.
            SkipAgentsUnlessPermitted(allEntities, result);
            SkipThingsUnlessPermitted(allEntities, result);

            // Import in dependency order and collect per-entity status
            var ordered = SortByDependencyOrder(allEntities);
            // Counts the ordered list, so the "found" figure reflects the permission filters and
            // whatever GroupThingUnits returns for Things, not the raw parse total.
            var entityCount = ordered.Count;
            int loaded = 0;

            // Entities are imported one at a time in dependency order. A failed entity does not
            // stop later ones, even if they depend on it.
            foreach (var entity in ordered)
            {
                // A null result means InvokeAddHandler has no handler for this entity type.
                var (handlerType, entityResult) = InvokeAddHandler(entity);
                if (entityResult is null)
                {
                    result.Warnings.Add($"⚠ [{handlerType}] {entity.Name}: entity type not supported in -loadFolder (use the dedicated -add command).");
                    continue;
                }

                // SourceFile may be null, in which case "unknown" is shown.
                var fileName = Path.GetFileName(entity.SourceFile ?? "unknown");
                if (entityResult.Success)
                {
                    // Successes are recorded as ✓ lines in Warnings, so Warnings doubles as the
                    // per-entity progress log.
                    loaded++;
                    result.Warnings.Add($"✓ [{handlerType}] {entity.Name} ({fileName})");
                    continue;
                }

                // The first handler error is preferred, then the handler's Message, then a fixed
                // text. A leading "Parsing error: " is stripped and anything over 300 characters
                // is cut. For example, a 450-character error becomes its first 300 characters plus
                // "…".
                var error = entityResult.Errors.FirstOrDefault() ?? entityResult.Message ?? "Unknown error";
                if (error.StartsWith("Parsing error: ", StringComparison.Ordinal))
                    error = error.Substring("Parsing error: ".Length);
                if (error.Length > 300)
                    error = error.Substring(0, 300) + "…";
                result.Errors.Add($"[{handlerType}] {entity.Name} ({fileName}): {error}");
            }

            // The folder load reports success even when every entity failed. Failures show only in
            // Errors and in the "error(s)" count of the summary.
            result.Success = true;
            result.EntityType = "FolderLoad";
            result.Message = $"{filesProcessed} file(s) | " +
                             $"{entityCount} entit{(entityCount == 1 ? "y" : "ies")} found | " +
                             $"{loaded} loaded | " +
                             $"{result.Errors.Count} error(s)";

            return result;
        }

        private static string SanitizeParserMessage(string? message)
        {
            // Empty or whitespace messages are replaced rather than shown blank.
            if (string.IsNullOrWhiteSpace(message))
                return "parse error";

            try
            {
                // Checks the message against the lexical jail root, the symlink-resolved root and
                // the base path. If any of them appears in the message, the whole message is
                // replaced, so no absolute root path reaches the user.
                var jail = AllowedLoadFolderRoot;
                var jailReal = ResolveRealPath(jail);
                foreach (var prefix in new[] { jail, jailReal, StationRuntime.CFBasePath })
                {
                    if (!string.IsNullOrWhiteSpace(prefix) &&
                        message.Contains(prefix, StringComparison.OrdinalIgnoreCase))
                        return "parse error";
                }
            }
            catch
            {
                // Reached if the jail root cannot be computed or resolved. Without roots to
                // compare, any message containing a slash or backslash is treated as possibly
                // holding a path and is replaced.
                if (message.Contains('/') || message.Contains('\\'))
                    return "parse error";
            }

            // Messages that pass are capped at 200 characters plus "…".
            if (message.Length > 200)
                return message.Substring(0, 200) + "…";

            return message;
        }

        /// <summary>
        /// Depth-first enumeration that skips directory symlinks/junctions and
        /// file-level jail rejects (warning per skip). Final files are re-resolved
        /// and re-checked before content read.
        /// </summary>
        private static IEnumerable<string> EnumerateLotFiles(
            string folderPath, string searchPattern, CommandResult result)
        {
            // Iterative depth-first walk with an explicit stack, so deep trees do not deepen the
            // call stack. Subdirectories are visited LIFO, so file order follows the stack, not
            // alphabetical order.
            var stack = new Stack<string>();
            stack.Push(folderPath);

            while (stack.Count > 0)
            {
                // The method is an iterator, so these warnings are added lazily while LoadFolder
                // consumes the sequence, interleaved with that file's read and parse warnings.
                var dir = stack.Pop();
                IEnumerable<string> entries;
                try
                {
                    // A directory that cannot be listed (for example, access denied) is skipped
                    // with a warning, and the walk continues with the rest of the stack.
                    entries = Directory.EnumerateFileSystemEntries(dir);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex,
                        "FolderLoader could not list {Display}",
                        ToProjectsRelativeDisplay(dir));
                    result.Warnings.Add(
                        $"⚠ skipped '{ToProjectsRelativeDisplay(dir)}': could not be listed");
                    continue;
                }

                foreach (var entry in entries)
                {
                    System.IO.FileAttributes attrs;
                    try
                    {
                        // GetAttributes reads the entry itself, not a link's target, so a
                        // symlinked directory still shows the ReparsePoint flag here.
                        attrs = System.IO.File.GetAttributes(entry);
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning(ex,
                            "FolderLoader could not read attributes of {Display}",
                            ToProjectsRelativeDisplay(entry));
                        result.Warnings.Add(
                            $"⚠ skipped '{ToProjectsRelativeDisplay(entry)}': could not be listed");
                        continue;
                    }

                    // The Directory flag decides recursion. Entries without it, including file
                    // links, fall through to the file checks below.
                    bool isDir = (attrs & System.IO.FileAttributes.Directory) != 0;
                    bool isReparse = (attrs & System.IO.FileAttributes.ReparsePoint) != 0;

                    if (isDir)
                    {
                        // Directory links and junctions are never pushed, so the walk cannot loop
                        // through a cycle or wander outside projects/ by following one.
                        if (isReparse)
                        {
                            var dirDisplay = ToProjectsRelativeDisplay(entry);
                            var marker = $"skipped '{dirDisplay}': directory symlink or junction";
                            // The tree is walked once per search pattern, so the same link is met
                            // twice. The marker check keeps it to a single warning.
                            if (!result.Warnings.Exists(w => w.Contains(marker, StringComparison.Ordinal)))
                                result.Warnings.Add($"⚠ {marker} is not followed by -loadFolder");
                            continue;
                        }

                        // Plain subdirectories are pushed without a jail check; only the files
                        // inside them are checked.
                        stack.Push(entry);
                        continue;
                    }

                    var fileName = Path.GetFileName(entry);
                    // Cheap name filter first, so files with other extensions never trigger path
                    // resolution.
                    if (!MatchesGlobFileName(fileName, searchPattern))
                        continue;

                    // Each matching file is re-jailed on its resolved path, so a file symlink
                    // pointing outside projects/ is refused here with a short reason.
                    if (!TryResolveUnderProjectsRoot(entry, out var resolvedFile, out var jailReason))
                    {
                        result.Warnings.Add(
                            $"⚠ skipped '{ToProjectsRelativeDisplay(entry)}': {ShortJailReason(jailReason)}");
                        continue;
                    }

                    // The resolved target must be an existing file. A link to a directory, or a
                    // dangling link whose target does not exist, is skipped.
                    if (!File.Exists(resolvedFile))
                    {
                        result.Warnings.Add(
                            $"⚠ skipped '{ToProjectsRelativeDisplay(entry)}': resolved path is not a file");
                        continue;
                    }

                    // Yields the resolved real path, not the enumerated entry, so later reads and
                    // displays use the link's target.
                    yield return resolvedFile;
                }
            }
        }

        private static bool MatchesGlobFileName(string fileName, string pattern)
        {
            // Only two pattern shapes are supported: "*.ext" as a case-insensitive suffix match,
            // and otherwise an exact case-insensitive name. For example, "*.lot" gives ".lot",
            // which matches "a.LOT" but not "a.lotnb", so the two scans do not overlap.
            if (pattern.StartsWith("*.", StringComparison.Ordinal))
            {
                var ext = pattern.Substring(1);
                return fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(fileName, pattern, StringComparison.OrdinalIgnoreCase);
        }

        private static string ShortJailReason(string jailReason)
        {
            // The long containment message from TryResolveUnderProjectsRoot mentions both
            // "symlink" and "projects directory", so it is reduced to this short form.
            if (jailReason.Contains("symlink", StringComparison.OrdinalIgnoreCase) ||
                jailReason.Contains("projects directory", StringComparison.OrdinalIgnoreCase))
                return "resolves outside the broker projects directory";
            // Messages from TryRejectUnsafePathForm all contain "refuses" and are already short,
            // so they pass through unchanged.
            if (jailReason.Contains("refuses", StringComparison.OrdinalIgnoreCase))
                return jailReason;
            // Everything else, such as "Cannot resolve folder path: …" with its exception text, is
            // replaced by a generic reason, so exception details do not reach warnings.
            return "path jail refused this file";
        }

        // ──────────────────────────────────────────────────────────────────────
        // Private helpers
        // ──────────────────────────────────────────────────────────────────────

        private static void CollectEntities(List<LotEntity> target, LotnbParseResult parsed, CommandResult result)
        {
            // Collection order does not matter here because SortByDependencyOrder regroups by
            // type; within a type, file discovery order is kept.
            target.AddRange(parsed.Models);
            target.AddRange(parsed.Actions);
            target.AddRange(parsed.Routes);
            target.AddRange(parsed.Agents);
            target.AddRange(parsed.Rules);
            target.AddRange(parsed.Things);

            // Python scripts, themes and panels are not collected. Only a count per file is
            // reported, pointing to the dedicated command.
            if (parsed.PythonScripts.Count > 0)
                result.Warnings.Add($"⚠ {parsed.PythonScripts.Count} Python script(s) found but skipped — use -addPython for Python scripts.");
            if (parsed.Themes.Count > 0)
                result.Warnings.Add($"⚠ {parsed.Themes.Count} Theme(s) found but skipped — use -addTheme for themes.");
            if (parsed.Panels.Count > 0)
                result.Warnings.Add($"⚠ {parsed.Panels.Count} Panel(s) found but skipped — use -addPanel for panels.");
        }

        private static void SkipAgentsUnlessPermitted(List<LotEntity> entities, CommandResult result)
        {
            // Returns early without a user lookup when there are no Agents, so folders without
            // Agents never depend on a requesting user.
            if (!entities.Exists(e => e.EntityType == LotEntityType.Agent))
                return;

            // The requesting user comes from the dispatcher's current request. A blank name or an
            // unknown user leaves user null, and then every Agent is skipped.
            var username = LotCommandDispatcher.CurrentRequestingUser;
            var user = string.IsNullOrWhiteSpace(username)
                ? null
                : MQTTUsers.GetUserByUsername(username);

            // AgentManagementCreation is checked once for the whole batch with no further context
            // arguments; one grant admits all Agents and a denial drops all of them.
            if (user != null && PermissionRules.CheckPermission(
                    OperationType.AgentManagementCreation, user, null, null, null))
            {
                return;
            }

            var reason = user == null
                ? "no requesting user to check AgentManagementCreation for"
                : $"user '{username}' lacks AgentManagementCreation";

            foreach (var agent in entities.Where(e => e.EntityType == LotEntityType.Agent))
                result.Warnings.Add($"⚠ [Agent] {agent.Name}: skipped — {reason}.");

            // Removal happens after the warnings are written, so each dropped Agent is named
            // exactly once.
            entities.RemoveAll(e => e.EntityType == LotEntityType.Agent);
        }

        private static void SkipThingsUnlessPermitted(List<LotEntity> entities, CommandResult result)
        {
            // Same gate as for Agents, but using ThingManagementCreation and applied to Thing
            // entities.
            if (!entities.Exists(e => e.EntityType == LotEntityType.Thing))
                return;

            var username = LotCommandDispatcher.CurrentRequestingUser;
            var user = string.IsNullOrWhiteSpace(username)
                ? null
                : MQTTUsers.GetUserByUsername(username);

            // A single permission check covers every Thing in the load.
            if (user != null && PermissionRules.CheckPermission(
                    OperationType.ThingManagementCreation, user, null, null, null))
            {
                return;
            }

            var reason = user == null
                ? "no requesting user to check ThingManagementCreation for"
                : $"user '{username}' lacks ThingManagementCreation";

            foreach (var thing in entities.Where(e => e.EntityType == LotEntityType.Thing))
                result.Warnings.Add($"⚠ [Thing] {thing.Name}: skipped — {reason}.");

            // Dropped Things are removed before SortByDependencyOrder, so GroupThingUnits only
            // ever sees permitted Things.
            entities.RemoveAll(e => e.EntityType == LotEntityType.Thing);
        }

        /// <summary>
        /// Returns entities sorted so that dependencies are imported first:
        ///   Model → Action → Route → Agent → Rule → Thing
        /// Things are grouped into units before being appended.
        /// </summary>
        private static List<LotEntity> SortByDependencyOrder(List<LotEntity> entities)
        {
            // Things are grouped into units by the parser before they are appended, so the Thing
            // tail may not match the flat entity list one to one.
            var things = LotnbParser.GroupThingUnits(entities
                .Where(e => e.EntityType == LotEntityType.Thing).ToList());

            // Where keeps the source order inside each type, and Concat places the groups in
            // dependency order. Entity types other than these six are left out of the list.
            return entities.Where(e => e.EntityType == LotEntityType.Model)
                .Concat(entities.Where(e => e.EntityType == LotEntityType.Action))
                .Concat(entities.Where(e => e.EntityType == LotEntityType.Route))
                .Concat(entities.Where(e => e.EntityType == LotEntityType.Agent))
                .Concat(entities.Where(e => e.EntityType == LotEntityType.Rule))
                .Concat(things)
                .ToList();
        }

        private static (string handlerType, CommandResult? result) InvokeAddHandler(LotEntity entity)
        {
            // Dispatches straight to each type's add handler with the entity's raw content; Agents
            // go through the route handler. The label returned alongside is used as the [Type] tag
            // in messages.
            return entity.EntityType switch
            {
                LotEntityType.Model  => ("Model",  Models.ModelHandler.AddModel(entity.Content)),
                LotEntityType.Action => ("Action", Actions.ActionHandler.AddAction(entity.Content)),
                LotEntityType.Route  => ("Route",  Routes.RouteHandler.AddRoute(entity.Content)),
                LotEntityType.Agent  => ("Agent",  Routes.RouteHandler.AddAgent(entity.Content)),
                LotEntityType.Rule   => ("Rule",   PermissionRules.AddRule(entity.Content)),
                LotEntityType.Thing  => ("Thing",  Things.ThingCommands.AddThing(entity.Content)),
                _                    => (entity.EntityType.ToString(), null)
            };
        }

        /// <summary>
        /// Default jail root: <c>&lt;CF-BASEPATH&gt;/projects/</c>, falling back to the current
        /// directory when <see cref="StationRuntime.CFBasePath"/> is not set.
        /// </summary>
        public static string AllowedLoadFolderRoot
        {
            get
            {
                // An empty CFBasePath falls back to the process working directory, so the jail
                // root can change with the cwd. The cache key below captures that.
                var basePath = string.IsNullOrWhiteSpace(StationRuntime.CFBasePath)
                    ? Directory.GetCurrentDirectory()
                    : StationRuntime.CFBasePath;

                lock (ProjectsRootGate)
                {
                    // A cache hit returns the lexical path without re-validation; callers such as
                    // TryResolveUnderProjectsRoot resolve it again themselves.
                    if (_projectsRootCache is not null
                        && string.Equals(_projectsRootCacheBase, basePath, StringComparison.Ordinal))
                        return _projectsRootCache;

                    var projectsRoot = Path.Combine(basePath, "projects");
                    // Creates projects/ if it is missing. Reading this property therefore has a
                    // filesystem side effect, and ResolveRealPath then sees an existing directory.
                    Directory.CreateDirectory(projectsRoot);

                    var fullPath = Path.GetFullPath(projectsRoot);
                    string resolvedRoot;
                    string resolvedBase;
                    try
                    {
                        resolvedRoot = ResolveRealPath(fullPath);
                    }
                    catch (Exception ex)
                    {
                        // A failure to resolve the root is turned into InvalidOperationException.
                        // TryResolveUnderProjectsRoot catches it and reports it as a refusal
                        // reason.
                        throw new InvalidOperationException(
                            "Cannot resolve the broker projects directory: " + ex.Message,
                            ex);
                    }

                    try
                    {
                        resolvedBase = ResolveRealPath(Path.GetFullPath(basePath));
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException(
                            "Cannot resolve the broker data directory: " + ex.Message,
                            ex);
                    }

                    // Both sides are compared with trailing separators trimmed, so "/data/" and
                    // "/data" compare equal.
                    var baseTrimmed = resolvedBase.TrimEnd(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar);
                    var projectsTrimmed = resolvedRoot.TrimEnd(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar);
                    // The resolved projects directory must equal base/projects or lie somewhere
                    // below the resolved base; otherwise projects/ is a link leading out of the
                    // data directory. The separator suffix keeps "/data2/projects" from matching
                    // base "/data".
                    if (!string.Equals(projectsTrimmed, Path.Combine(baseTrimmed, "projects"), StringComparison.OrdinalIgnoreCase)
                        && !projectsTrimmed.StartsWith(baseTrimmed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        && !projectsTrimmed.StartsWith(baseTrimmed + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(
                            "The broker projects directory resolves outside the broker data directory "
                            + "(projects/ must not be a symlink escape).");
                    }

                    // Only a validated root is cached. A thrown check leaves the old cache
                    // untouched, so the next call recomputes.
                    _projectsRootCacheBase = basePath;
                    _projectsRootCache = fullPath;
                    return _projectsRootCache;
                }
            }
        }

        internal static void ResetAllowedLoadFolderRootCacheForTests()
        {
            // Both fields are cleared under the same lock, so the next AllowedLoadFolderRoot call
            // rebuilds and re-validates the root.
            lock (ProjectsRootGate)
            {
                _projectsRootCache = null;
                _projectsRootCacheBase = null;
            }
        }

        /// <summary>
        /// Returns the real (symlink-resolved) filesystem path under <see cref="AllowedLoadFolderRoot"/>.
        /// Paths are lexically normalized first; alias/garbage forms (NTFS ADS, segments ending in
        /// `.`/space) are rejected before normalization. Relative inputs are joined to the root.
        ///
        /// This answers the only jail question: **does this path live under projects/?**
        /// </summary>
        public static bool TryResolveUnderProjectsRoot(string folderPath, out string resolvedPath, out string reason)
        {
            // Out values are empty on every failure path, so callers must check the return value
            // before using resolvedPath.
            resolvedPath = string.Empty;
            reason = string.Empty;

            if (string.IsNullOrWhiteSpace(folderPath))
            {
                reason = "Folder path is required.";
                return false;
            }

            // Unsafe string forms are rejected before any normalization, because GetFullPath would
            // otherwise turn them into ordinary-looking paths.
            if (TryRejectUnsafePathForm(folderPath, out var rejectReason))
            {
                reason = rejectReason;
                return false;
            }

            string root;
            try
            {
                // Use the same validated root we jail against (also materializes projects/ with a trusted cwd).
                root = AllowedLoadFolderRoot;
            }
            catch (Exception ex)
            {
                reason = "Cannot resolve the broker projects directory: " + ex.Message;
                return false;
            }

            string resolvedRoot;
            try
            {
                // The root is resolved again on every call, so a projects/ that became a link
                // after caching is measured by its current target.
                resolvedRoot = ResolveRealPath(root);
            }
            catch (Exception ex)
            {
                reason = "Cannot resolve the broker projects directory: " + ex.Message;
                return false;
            }

            string fullPath;
            try
            {
                // Relative inputs are joined to the lexical root. For example, with root
                // /base/projects, "demo" becomes /base/projects/demo, and "../etc" normalizes to
                // /base/etc and is refused below.
                fullPath = Path.IsPathRooted(folderPath)
                    ? Path.GetFullPath(folderPath)
                    : Path.GetFullPath(Path.Combine(root, folderPath));
            }
            catch (Exception ex)
            {
                reason = "Invalid folder path: " + ex.Message;
                return false;
            }

            string resolved;
            try
            {
                // The resolved target is compared with the resolved root, so links anywhere along
                // the path, including inside projects/, are judged by where they end up.
                resolved = ResolveRealPath(fullPath);
            }
            catch (Exception ex)
            {
                reason = "Cannot resolve folder path: " + ex.Message;
                return false;
            }

            var rootTrimmed = resolvedRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var targetTrimmed = resolved.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Both the root itself and anything below it are accepted. The separator suffix keeps
            // a sibling such as /base/projects2 from matching the root /base/projects.
            bool inJail = string.Equals(targetTrimmed, rootTrimmed, StringComparison.OrdinalIgnoreCase)
                || targetTrimmed.StartsWith(rootTrimmed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || targetTrimmed.StartsWith(rootTrimmed + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

            if (!inJail)
            {
                reason = "-loadFolder path must be under the broker projects directory (projects/). "
                    + "Absolute paths outside that root, '..' escapes, unsupported Windows path forms, "
                    + "and symlink / junction escapes (including links inside the folder) are refused.";
                return false;
            }

            // The trimmed real path is returned, not the caller's string; later steps open and
            // display this path.
            resolvedPath = targetTrimmed;
            return true;
        }

        /// <summary>
        /// Rejects Windows path forms that
        /// <c>Path.GetFullPath</c> alone does not catch:
        /// UNC (<c>\\server\share</c>, <c>//server/share</c>), extended literal
        /// <c>\\?\</c> and device <c>\\.\</c> prefixes,
        /// drive-relative (<c>C:foo</c>) which is NOT rooted on the current volume,
        /// NTFS alternate data streams (<c>file.txt::$DATA</c> / <c>file.txt:stream</c>)
        /// as well as segments ending with <c>.</c> or space, which Win32 normalizes
        /// away (<c>"projects / "</c> → <c>projects</c>).
        /// </summary>
        internal static bool TryRejectUnsafePathForm(string folderPath, out string reason)
        {
            reason = string.Empty;
            if (string.IsNullOrWhiteSpace(folderPath))
                return false; // handled one layer up

            // Prefix checks use the fully trimmed string, so leading whitespace cannot hide a UNC
            // or device prefix.
            var trimmed = folderPath.Trim();

            // UNC / extended / device prefixes — disallowed entirely.
            if (trimmed.StartsWith(@"\\?\", StringComparison.Ordinal)
                || trimmed.StartsWith(@"\\.\", StringComparison.Ordinal)
                || trimmed.StartsWith(@"//?/", StringComparison.Ordinal)
                || trimmed.StartsWith(@"\\", StringComparison.Ordinal)
                || trimmed.StartsWith(@"//", StringComparison.Ordinal))
            {
                reason = "-loadFolder refuses UNC and extended (\\\\?\\) paths; use a path under projects/.";
                return true;
            }

            // Drive-relative: "C:foo" (no separator right after the drive letter).
            // Absolute "C:\foo" and "C:/foo" stay allowed.
            if (trimmed.Length >= 2 && char.IsLetter(trimmed[0]) && trimmed[1] == ':')
            {
                // Only a letter plus colon with nothing or a non-separator after it is refused.
                // For example, "C:" and "C:foo" are rejected, while "C:\foo" and "C:/foo" continue
                // to the later checks.
                if (trimmed.Length == 2 || (trimmed[2] != '\\' && trimmed[2] != '/'))
                {
                    reason = "-loadFolder refuses drive-relative paths (e.g. C:foo); use a path under projects/.";
                    return true;
                }
            }

            // Alternate data streams: "foo.txt::$DATA" or "foo.txt:stream" — any colon
            // that isn't the drive separator (position 1) is part of an ADS marker.
            var colonCheck = trimmed;
            // The drive colon is removed before searching, so "C:\a" passes while
            // "C:\a\file.txt:s" and "x::$DATA" still contain a colon and are refused. Any other
            // colon, on any platform, is treated as a stream marker.
            if (colonCheck.Length >= 2 && char.IsLetter(colonCheck[0]) && colonCheck[1] == ':')
                colonCheck = colonCheck.Substring(2);
            if (colonCheck.Contains(':'))
            {
                reason = "-loadFolder refuses NTFS alternate data stream paths; use a path under projects/.";
                return true;
            }

            // Segment tricks: `segment.` / `segment ` normalize away on Win32.
            // Only applied across separators, so `..` (which is ".." itself, not
            // an ending-in-dot segment) stays allowed — it's checked later.
            var segCheck = folderPath.TrimStart();
            var segments = segCheck.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var seg in segments)
            {
                // "." and ".." are exempt because they are real navigation segments handled by
                // normalization and the containment check. For example, "a./b" is refused, while
                // "a/../b" passes this check.
                if (seg.Length > 0 && seg[seg.Length - 1] == '.' && seg != "." && seg != "..")
                {
                    reason = "-loadFolder refuses path segments that end with '.' ; use a path under projects/.";
                    return true;
                }
                if (seg.Length > 0 && seg[seg.Length - 1] == ' ')
                {
                    reason = "-loadFolder refuses path segments that end with a space; use a path under projects/.";
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves every symlink / junction in the path one component at a time, 
        /// so a symlink pointing OUTSIDE the jail is revealed. The routinely used
        /// <c>Path.GetFullPath</c> only normalizes the string; it does NOT follow
        /// symlinks, which is why we resolve the FQP explicitly here.
        /// </summary>
        internal static string ResolveRealPath(string fullPath)
        {
            // 1) split to a rooted start ("C:\" or "/") + sub-components
            var root = Path.GetPathRoot(fullPath) ?? string.Empty;
            var current = root;
            var parts = fullPath.Substring(root.Length)
                .Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < parts.Length; i++)
            {
                // Walks one component at a time so that a link in any ancestor is followed before
                // the next component is appended to its target.
                var combined = Path.Combine(current, parts[i]);

                // 2) what does this component point at - file or dir?
                System.IO.FileSystemInfo? info = Directory.Exists(combined)
                    ? new DirectoryInfo(combined)
                    : File.Exists(combined) ? new FileInfo(combined) : null;

                // The first missing component ends the walk. It and all later components are
                // appended unresolved; for example, /base/projects/new/x.lot with no "new"
                // directory comes back lexically unchanged from "new" onward.
                if (info is null)
                {
                    // dangling symlink or not-yet-existing leaf - keep the path as-is
                    return Path.Combine(new[] { combined }.Concat(parts.Skip(i + 1)).ToArray());
                }

                // 3) if it is a symlink / junction - follow it and re-enter the
                //    loop on the target. The next jail check then re-classifies
                //    the RESOLVED path and refuses anything that escaped the jail.
                if (info.LinkTarget is not null)
                {
                    // Follows the chain to its final target, then resolves that target recursively
                    // so links inside the target's own ancestors are followed too. For example,
                    // with /base/projects linked to /mnt/p, "/base/projects/x" continues as
                    // "/mnt/p/x".
                    var target = info.ResolveLinkTarget(returnFinalTarget: true);
                    // If the final target cannot be determined, the component is kept as written
                    // and the walk goes on.
                    combined = target is null ? combined : ResolveRealPath(target.FullName);
                }

                current = combined;
            }

            // Returns the fully resolved path of an existing entry; a result equal to the root
            // string means no components were given.
            return current;
        }

        /// <summary>
        /// Resolves every existing ancestor directory, then appends the leaf name.
        /// Used only for user-facing messages so warnings never expose an absolute filesystem path.
        /// </summary>
        private static string LexicalPathWithResolvedParents(string path)
        {
            // Only the parent directory is resolved; the leaf keeps its own name, so a linked file
            // is shown under its own name rather than its target's.
            var full = Path.GetFullPath(path);
            var parent = Path.GetDirectoryName(full);
            var leaf = Path.GetFileName(full);
            // A root path such as "/" has no parent or leaf and is returned as its full form.
            if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(leaf))
                return full;

            try
            {
                var resolvedParent = ResolveRealPath(parent);
                return Path.Combine(resolvedParent, leaf);
            }
            catch
            {
                // Any resolution failure falls back to the normalized lexical path.
                return full;
            }
        }

        /// <summary>
        /// User-facing path for warnings. Never returns an absolute path.
        /// Projects-relative when under the allowed root; otherwise a stable
        /// <c>projects/&lt;segments&gt;</c> suffix or the last path segment.
        /// </summary>
        internal static string ToProjectsRelativeDisplay(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return "projects/";

            try
            {
                // Relative inputs are rendered without touching the filesystem; for example, "a\b"
                // becomes "projects/a/b", and "" or "." becomes "projects/".
                if (!Path.IsPathRooted(path))
                {
                    var relIn = path.Replace('\\', '/').Trim('/');
                    return string.IsNullOrEmpty(relIn) || relIn == "." ? "projects/" : "projects/" + relIn;
                }

                var root = AllowedLoadFolderRoot;

                // Collect candidate roots: lexical jail, realpath jail (macOS /var vs /private/var),
                // and filesystem base paths. Never emit a path using a base OUTSIDE projects/.
                var rootCandidates = new List<string>();
                void AddRoot(string candidate)
                {
                    if (string.IsNullOrEmpty(candidate))
                        return;
                    // Candidates are normalized and de-duplicated case-insensitively, so the
                    // lexical and resolved roots yield at most two entries.
                    var rt = Path.GetFullPath(candidate).TrimEnd(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar);
                    if (!rootCandidates.Exists(
                            m => string.Equals(m, rt, StringComparison.OrdinalIgnoreCase)))
                        rootCandidates.Add(rt);
                }

                AddRoot(root);
                try
                {
                    // The resolved root is added too, so a target reached through a different
                    // spelling of the same directory still maps to a projects-relative name.
                    AddRoot(ResolveRealPath(root));
                }
                catch
                {
                    /* lexical root only */
                }

                var targetTrimmed = LexicalPathWithResolvedParents(path)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // For each root in turn, the path is tried as an exact match, then as a
                // separator-bounded prefix, then through GetRelativePath when that yields a path
                // that neither starts with ".." nor is rooted.
                foreach (var rootTrimmed in rootCandidates)
                {
                    if (string.Equals(targetTrimmed, rootTrimmed, StringComparison.OrdinalIgnoreCase))
                        return "projects/";

                    if (targetTrimmed.StartsWith(rootTrimmed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        || targetTrimmed.StartsWith(rootTrimmed + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        // The root prefix is cut off and separators are unified; for example, root
                        // /base/projects and target /base/projects/demo/a.lot give
                        // "projects/demo/a.lot".
                        var relTail = targetTrimmed.Substring(rootTrimmed.Length)
                            .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                            .Replace('\\', '/');
                        return "projects/" + relTail;
                    }

                    var rel = Path.GetRelativePath(rootTrimmed, targetTrimmed).Replace('\\', '/');
                    if (!rel.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(rel))
                    {
                        return string.IsNullOrEmpty(rel) || rel == "."
                            ? "projects/"
                            : "projects/" + rel;
                    }
                }
            }
            catch
            {
                /* fall through to leaf-only */
            }

            // Paths outside every root, and any exception above, end here with only the leaf name
            // shown; for example, /other/dir/x.lot is shown as "projects/x.lot".
            return "projects/" + Path.GetFileName(path.TrimEnd('/', '\\'));
        }

        /// <summary>
        /// Re-validates the jail, opens with read-only sharing (writers and deleters denied),
        /// re-checks the resolved path, then reads.
        /// </summary>
        internal static bool TryReadJailedFileContent(string path, out string content, out string skipReason)
        {
            content = string.Empty;
            skipReason = string.Empty;
            var display = ToProjectsRelativeDisplay(path);

            // First jail check, before any stat or open. On failure the caller gets the short
            // reason, never the long one.
            if (!TryResolveUnderProjectsRoot(path, out var resolvedPath, out var jailReason))
            {
                skipReason = ShortJailReason(jailReason);
                return false;
            }

            // Runs after the first check and before the open; this is the window in which the path
            // may be swapped.
            BeforeOpenJailedFileForTests?.Invoke(path);

            FileInfo info;
            try
            {
                // FileInfo is built on the input path, not the resolved one, so its attributes
                // describe the entry itself, including whether it is a link.
                info = new FileInfo(path);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "FolderLoader could not stat {Display}", display);
                skipReason = "could not be read";
                return false;
            }

            // A missing entry, such as a dangling link or a file removed since enumeration, is
            // reported as unreadable.
            if (!info.Exists)
            {
                skipReason = "could not be read";
                return false;
            }

            // Together with the next check, the jail check runs again whether or not the entry is
            // a link, refreshing resolvedPath from the current state of the filesystem.
            if (((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.LinkTarget is not null)
                && !TryResolveUnderProjectsRoot(path, out resolvedPath, out jailReason))
            {
                skipReason = ShortJailReason(jailReason);
                return false;
            }

            if (((info.Attributes & FileAttributes.ReparsePoint) == 0 && info.LinkTarget is null)
                && !TryResolveUnderProjectsRoot(path, out resolvedPath, out jailReason))
            {
                skipReason = ShortJailReason(jailReason);
                return false;
            }

            // The resolved path, not the input, is what gets opened, so opening never goes through
            // a link on the input path.
            var verifiedCandidate = resolvedPath;
            var verifiedDisplay = ToProjectsRelativeDisplay(verifiedCandidate);

            FileStream stream;
            try
            {
                // Share only Read: no FileShare.Delete, so the file cannot be renamed or removed
                // while this handle is held, and no FileShare.Write, so a concurrent writer cannot
                // modify content after validation. Externally replacing the chosen path is handled
                // by the jail rules above.
                stream = new FileStream(
                    verifiedCandidate,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "FolderLoader could not open {Display}", verifiedDisplay);
                skipReason = "could not be read";
                return false;
            }

            using (stream)
            {
                // TOCTOU mitigation: re-validate the jail BEFORE reading.
                // This closes the "file renamed into place after TryResolveUnderProjectsRoot but before
                // FileStream open" window. There is no portable comparison from handle to the
                // resolved path, so we repeat the same ResolveRealPath + jail checks immediately after open.
                try
                {
                    // Both the input path and the opened path must still resolve under projects/
                    // while the handle is held.
                    if (!TryResolveUnderProjectsRoot(path, out var postOpenCandidate, out jailReason)
                        || !TryResolveUnderProjectsRoot(verifiedCandidate, out var postOpenVerified, out jailReason))
                    {
                        skipReason = ShortJailReason(jailReason);
                        return false;
                    }

                    // The input path must still resolve to exactly the file that was opened. If
                    // the entry was swapped to a link after the checks above, the two differ and
                    // the content is not read.
                    if (!string.Equals(
                            postOpenCandidate.TrimEnd(
                                Path.DirectorySeparatorChar,
                                Path.AltDirectorySeparatorChar),
                            verifiedCandidate.TrimEnd(
                                Path.DirectorySeparatorChar,
                                Path.AltDirectorySeparatorChar),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        skipReason = "resolves outside the broker projects directory";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "FolderLoader post-open jail check failed for {Display}", display);
                    skipReason = "could not be read";
                    return false;
                }

                try
                {
                    // A byte order mark selects the encoding; without one the reader uses UTF-8.
                    // Disposing the reader also closes the stream.
                    using var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true);
                    content = reader.ReadToEnd();
                    return true;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "FolderLoader could not read {Display}", verifiedDisplay);
                    skipReason = "could not be read";
                    // content is reset so a partial read never reaches the parser.
                    content = string.Empty;
                    return false;
                }
            }
        }
    }
}
