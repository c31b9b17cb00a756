/*
 * Builds a compact JSON manifest of a project. Each notebook found by LotnbParser.FindLotnbFiles
 * is parsed on its own; its entities are listed with their relative file, cell and line, counted
 * per type, and its parse errors are prefixed with that relative path. Git state comes from the
 * commit info passed in and the timestamp from the caller, so the output depends only on the
 * inputs and the notebook files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TalroTix.Projects
{
    /// <summary>
    /// Builds a project's manifest: the entities its notebooks define (type, name, file, cell, line),
    /// counts per type, the notebook files and the Git state.
    /// </summary>
    public static class ProjectManifestBuilder
    {
        /// <summary>
        /// Files come in ordinal path order and entities in parse order, so the same project yields
        /// the same manifest for the same commit and timestamp.
        /// </summary>
        public static string Build(string projectName, string projectPath, ProjectCommitInfo commit, DateTimeOffset generatedAt)
        {
            var entities = new List<object>();
            var files = new List<object>();
            var errors = new List<string>();
            // A SortedDictionary with ordinal keys writes the counts in alphabetical order, and a
            // type with no entities gets no key.
            var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);

            foreach (string file in LotnbParser.FindLotnbFiles(projectPath))
            {
                // Relative paths with forward slashes keep the manifest the same on Windows and
                // Unix.
                string relative = ToForwardSlashRelative(projectPath, file);
                LotnbParseResult parsed = LotnbParser.ParseFile(file);
                files.Add(new { file = relative, entities = parsed.TotalEntities });
                errors.AddRange(parsed.Errors.Select(error => $"{relative}: {error}"));

                foreach (LotEntity entity in parsed.AllEntities())
                {
                    string type = TypeName(entity.EntityType);
                    // The first entity of a type starts its count at 1; each later one adds 1.
                    counts[type] = counts.TryGetValue(type, out int count) ? count + 1 : 1;
                    entities.Add(new { type, name = entity.Name, file = relative, cell = entity.CellIndex, line = entity.StartLine });
                }
            }

            // A null commit gives empty head and branch and zero dirty files instead of failing;
            // generatedAt uses the round-trip "O" format, which keeps the offset.
            return JsonSerializer.Serialize(new
            {
                project = projectName,
                generatedAt = generatedAt.ToString("O"),
                commit = new { head = commit?.Head ?? string.Empty, branch = commit?.Branch ?? string.Empty, dirtyFiles = commit?.DirtyFiles ?? 0 },
                files,
                entities,
                counts,
                errors
            }, new JsonSerializerOptions { WriteIndented = false });
        }

        /// <summary>The path of a file relative to a base folder, with forward slashes.</summary>
        public static string ToForwardSlashRelative(string basePath, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            // With no base folder the path is kept as given, and only its backslashes are changed
            // to slashes.
            string relative = string.IsNullOrEmpty(basePath) ? path : Path.GetRelativePath(basePath, path);
            return relative.Replace('\\', '/');
        }

        /// <summary>
        /// Types are written in lower case, for example Route as route and Python as python.
        /// </summary>
        private static string TypeName(LotEntityType type) => type switch
        {
            LotEntityType.Route => "route",
            LotEntityType.Python => "python",
            _ => type.ToString().ToLowerInvariant()
        };
    }
}
