/*
 * Bulk-loads entities into the running broker from every .lotnb and .lot file under a folder and
 * reports each outcome in a CommandResult. LoadFolder parses both formats with LotnbParser and
 * gathers the supported entity lists through CollectEntities. It then drops Agents and Things
 * unless the requesting user holds the matching creation permission, orders what is left by
 * dependency, and calls one add handler per entity. Per-file problems become warnings and
 * per-entity failures become errors, so the load itself is reported as successful whenever at
 * least one file was parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.Models;
using TalroTix.Panels;
using TalroTix.PLC;
using TalroTix.PythonScripts;
using TalroTix.Rules;
using TalroTix.Routes;
using TalroTix.Things;
using TalroTix.Users;

namespace TalroTix.Projects
{
    public static class FolderLoader
    {
        /// <summary>
        /// Parses all .lot and .lotnb files in a folder (recursively) and bulk-loads all
        /// supported entities (Models, Actions, Routes, Agents, Rules, Things) into the running broker.
        /// </summary>
        public static CommandResult LoadFolder(string folderPath)
        {
            var result = new CommandResult();

            if (string.IsNullOrWhiteSpace(folderPath))
            {
                result.Success = false;
                result.Message = "Folder path is required.";
                return result;
            }

            if (!Directory.Exists(folderPath))
            {
                result.Success = false;
                result.Message = $"Folder not found: {folderPath}";
                return result;
            }

            // EntityName is set only after validation, so failed path checks return without it.
            result.EntityName = folderPath;

            var allEntities = new List<LotEntity>();
            var filesScanned = 0;

            // .lotnb files are scanned before .lot files. Because the later filters keep list
            // order, this scan order is also the apply order within each entity type.
            var lotnbFiles = Directory.GetFiles(folderPath, "*.lotnb", SearchOption.AllDirectories);
            foreach (var filePath in lotnbFiles)
            {
                try
                {
                    var parsed = LotnbParser.ParseFile(filePath);
                    CollectEntities(allEntities, parsed, result);
                    foreach (var err in parsed.Errors)
                        result.Warnings.Add($"⚠ {Path.GetFileName(filePath)}: {err}");
                    // A file counts as scanned only if parsing did not throw.
                    filesScanned++;
                }
                catch (Exception ex)
                {
                    result.Warnings.Add($"⚠ Could not read '{Path.GetFileName(filePath)}': {ex.Message}");
                }
            }

            // Also scan .lot files (JSON-wrapped) recursively
            var lotFiles = Directory.GetFiles(folderPath, "*.lot", SearchOption.AllDirectories);
            foreach (var filePath in lotFiles)
            {
                try
                {
                    var vectorJson = File.ReadAllText(filePath);
                    // The raw .lot text is wrapped as a one-cell notebook array (cell 2, type
                    // "lot") so the same parser handles both formats. filePath is passed along so
                    // parsed entities and errors point at the real file.
                    var wrappedJson = JsonSerializer.Serialize(new object[]
                    {
                        new { cell = 2, type = "lot", content = vectorJson }
                    });
                    var parsed = LotnbParser.ParseJson(wrappedJson, filePath);
                    CollectEntities(allEntities, parsed, result);
                    foreach (var err in parsed.Errors)
                        result.Warnings.Add($"⚠ {Path.GetFileName(filePath)}: {err}");
                    filesScanned++;
                }
                catch (Exception ex)
                {
                    result.Warnings.Add($"⚠ Could not read '{Path.GetFileName(filePath)}': {ex.Message}");
                }
            }

            // filesScanned counts only files read without an exception, so a folder in which every
            // file fails to read also ends up here.
            if (filesScanned == 0)
            {
                result.Success = false;
                result.Message = $"No .lot or .lotnb files found in: {folderPath}";
                return result;
            }

            // Files with no supported entities still count as success, and nothing is applied.
            if (!allEntities.Any())
            {
                result.Success = true;
                result.EntityType = "FolderLoad";
                result.Message = $"{filesScanned} file(s) processed | 0 entities found";
                return result;
            }

            // The permission filters run before sorting, so skipped entities never reach a handler
            // and are not counted in entitiesFound.
            SkipAgentsUnlessPermitted(allEntities, result);
            SkipThingsUnlessPermitted(allEntities, result);

            // Apply in dependency order
            var sorted           = SortByDependencyOrder(allEntities);
            var entitiesFound    = sorted.Count;
            var loaded           = 0;

            foreach (var entity in sorted)
            {
                var (entityType, addResult) = InvokeAddHandler(entity);

                // A null result comes only from the fallback case in InvokeAddHandler. Such an
                // entity is counted as found but not as loaded.
                if (addResult == null)
                {
                    result.Warnings.Add($"⚠ [{entityType}] {entity.Name}: entity type not supported in -loadFolder (use the dedicated -add command).");
                    continue;
                }

                // An entity with no SourceFile is labelled "unknown".
                var fileName  = Path.GetFileName(entity.SourceFile ?? "unknown");

                if (addResult.Success)
                {
                    loaded++;
                    // Successes are also reported through Warnings, marked with a check sign.
                    result.Warnings.Add($"✓ [{entityType}] {entity.Name} ({fileName})");
                }
                else
                {
                    // The first error is preferred over the message, and the parser prefix is
                    // stripped. A 450-character message is cut to its first 300 characters plus an
                    // ellipsis.
                    var rawMsg = addResult.Errors.FirstOrDefault() ?? addResult.Message ?? "Unknown error";
                    if (rawMsg.StartsWith("Parsing error: ", StringComparison.Ordinal))
                        rawMsg = rawMsg.Substring("Parsing error: ".Length);
                    if (rawMsg.Length > 300)
                        rawMsg = rawMsg.Substring(0, 300) + "…";
                    result.Errors.Add($"[{entityType}] {entity.Name} ({fileName}): {rawMsg}");
                }
            }

            // Success is true even if every add failed. Failures show only in Errors and in the
            // error count of the summary.
            result.Success  = true;
            result.EntityType = "FolderLoad";
            // Example summary: "3 file(s) | 1 entity found | 1 loaded | 0 error(s)", with "entity"
            // used only when the count is 1.
            result.Message  = $"{filesScanned} file(s) | {entitiesFound} entit{(entitiesFound == 1 ? "y" : "ies")} found | {loaded} loaded | {result.Errors.Count} error(s)";
            return result;
        }

        private static void CollectEntities(List<LotEntity> target, LotnbParseResult parsed, CommandResult result)
        {
            // Only these six lists are queued for applying. Python scripts, themes and panels only
            // produce a count warning.
            target.AddRange(parsed.Models);
            target.AddRange(parsed.Actions);
            target.AddRange(parsed.Routes);
            target.AddRange(parsed.Agents);
            target.AddRange(parsed.Rules);
            target.AddRange(parsed.Things);

            if (parsed.PythonScripts.Count > 0)
                result.Warnings.Add($"⚠ {parsed.PythonScripts.Count} Python script(s) found but skipped — use -addPython for Python scripts.");
            if (parsed.Themes.Count > 0)
                result.Warnings.Add($"⚠ {parsed.Themes.Count} Theme(s) found but skipped — use -addTheme for themes.");
            if (parsed.Panels.Count > 0)
                result.Warnings.Add($"⚠ {parsed.Panels.Count} Panel(s) found but skipped — use -addPanel for panels.");
        }

        // Agents are only applied when the requesting user holds AgentManagementCreation;
        // otherwise each Agent is skipped with a warning.
        private static void SkipAgentsUnlessPermitted(List<LotEntity> entities, CommandResult result)
        {
            // If there are no Agents, the method returns before any user lookup.
            if (!entities.Exists(e => e.EntityType == LotEntityType.Agent))
                return;

            var requestingUser = LotCommandDispatcher.CurrentRequestingUser;
            // A blank requesting user skips the lookup and is treated as having no user.
            var user = string.IsNullOrWhiteSpace(requestingUser)
                ? null
                : MQTTUsers.GetUserByUsername(requestingUser);

            if (user != null && PermissionRules.CheckPermission(OperationType.AgentManagementCreation, user))
                return;

            // The "no requesting user" reason is also used when a named user cannot be found.
            var reason = user == null
                ? "no requesting user to check AgentManagementCreation for"
                : $"user '{requestingUser}' lacks AgentManagementCreation";
            foreach (var entity in entities.Where(e => e.EntityType == LotEntityType.Agent))
                result.Warnings.Add($"⚠ [Agent] {entity.Name}: skipped — {reason}.");
            // Agents are removed after the warnings are written, so every skipped name is
            // reported.
            entities.RemoveAll(e => e.EntityType == LotEntityType.Agent);
        }

        // Things are only applied when the requesting user holds ThingManagementCreation;
        // otherwise each Thing is skipped with a warning.
        private static void SkipThingsUnlessPermitted(List<LotEntity> entities, CommandResult result)
        {
            // Same gate as for Agents, but it checks ThingManagementCreation and removes Things.
            if (!entities.Exists(e => e.EntityType == LotEntityType.Thing))
                return;

            var requestingUser = LotCommandDispatcher.CurrentRequestingUser;
            var user = string.IsNullOrWhiteSpace(requestingUser)
                ? null
                : MQTTUsers.GetUserByUsername(requestingUser);

            // Things are kept only if a user was found and holds the permission.
            if (user != null && PermissionRules.CheckPermission(OperationType.ThingManagementCreation, user))
                return;

            var reason = user == null
                ? "no requesting user to check ThingManagementCreation for"
                : $"user '{requestingUser}' lacks ThingManagementCreation";
            foreach (var entity in entities.Where(e => e.EntityType == LotEntityType.Thing))
                result.Warnings.Add($"⚠ [Thing] {entity.Name}: skipped — {reason}.");
            entities.RemoveAll(e => e.EntityType == LotEntityType.Thing);
        }

        private static List<LotEntity> SortByDependencyOrder(List<LotEntity> entities)
        {
            // Things are applied last, grouped into units by the parser.
            var things = LotnbParser.GroupThingUnits(entities.Where(e => e.EntityType == LotEntityType.Thing).ToList());

            // Apply order is Model, Action, Route, Agent, Rule, then Things, so each type is added
            // after the types listed before it. Within a type, the original scan order is kept.
            return entities
                .Where(e => e.EntityType == LotEntityType.Model)
                .Concat(entities.Where(e => e.EntityType == LotEntityType.Action))
                .Concat(entities.Where(e => e.EntityType == LotEntityType.Route))
                .Concat(entities.Where(e => e.EntityType == LotEntityType.Agent))
                .Concat(entities.Where(e => e.EntityType == LotEntityType.Rule))
                .Concat(things)
                .ToList();
        }

        /// <summary>
        /// Maps each entity type to its add handler and a label for the report. Agents go through
        /// RouteHandler.AddAgent. Any other type gets a null result, which the caller reports as
        /// unsupported.
        /// </summary>
        private static (string label, CommandResult result) InvokeAddHandler(LotEntity entity) =>
            entity.EntityType switch
            {
                LotEntityType.Model  => ("Model",  ModelHandler.AddModel(entity.Content)),
                LotEntityType.Action => ("Action", ActionHandler.AddAction(entity.Content)),
                LotEntityType.Route  => ("Route",  RouteHandler.AddRoute(entity.Content)),
                LotEntityType.Agent  => ("Agent",  RouteHandler.AddAgent(entity.Content)),
                LotEntityType.Rule   => ("Rule",   PermissionRules.AddRule(entity.Content)),
                LotEntityType.Thing  => ("Thing",  ThingCommands.AddThing(entity.Content)),
                _                    => (entity.EntityType.ToString(), null)
            };
    }
}
