/*
 * Turns .lotnb notebooks into typed entity lists and edits their cells. ParseDirectory walks the
 * files in ordinal path order and merges each file's result, so every list runs by file, then
 * cell, then line; DedupeEntities relies on that order to keep the first definition. ParseJson
 * skips markup cells and files Python cells under a name taken from the scriptName field or a "#
 * Script Name:" comment. It splits every other cell into DEFINE blocks with ListCellEntities,
 * which the lookup and replace helpers also use. Problems go into Errors as text, and cell indexes
 * are positions in the JSON array, skipped cells included.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TalroTix.Projects
{
    /// <summary>
    /// Reads and writes .lotnb notebooks: a JSON array of cells (kind, language, value, scriptName).
    /// A LOT cell holds DEFINE blocks; a Python cell holds one script, named by its scriptName field.
    /// </summary>
    public static class LotnbParser
    {
        /// <summary>
        /// Names match without regard to case, so files written with camelCase by WriteOptions, or
        /// with other casing, fill the same LotnbCell properties.
        /// </summary>
        private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// The layout SerializeCells writes: camelCase property names, null properties such as an
        /// absent scriptName left out, and indented output.
        /// </summary>
        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true
        };

        /// <summary>A DEFINE line: the keyword, an optional TEMPLATE marker for Things, and the name (quoted or bare).</summary>
        private static readonly Regex DefineLine = new Regex(
            @"^\s*DEFINE\s+(?<kind>THEME_VARIANT|THEME|MODEL|ACTION|ROUTE|CONNECTOR|RULE|AGENT|THING|PANEL|VISU)\s+(?:TEMPLATE\s+(?=\S))?(?:""(?<qname>[^""]+)""|(?<name>[^\s""]+))",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// Matches a script-name comment such as "# script name: my_job" in any case and captures
        /// my_job; the name must start with a letter or underscore and may hold only letters,
        /// digits and underscores.
        /// </summary>
        private static readonly Regex ScriptNameComment = new Regex(
            @"^\s*#\s*Script\s+Name\s*:\s*([A-Za-z_][A-Za-z0-9_]*)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>The .lotnb files under a directory (sub-folders included, dot-folders such as .git skipped), in path order.</summary>
        public static string[] FindLotnbFiles(string directory)
        {
            // A missing or empty directory gives no files rather than an exception, so
            // ParseDirectory and the manifest builder then see an empty project.
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return Array.Empty<string>();
            }

            var files = new List<string>();
            // An explicit stack instead of recursion; the walk order does not matter because the
            // list is sorted at the end.
            var pending = new Stack<string>();
            pending.Push(directory);
            while (pending.Count > 0)
            {
                string current = pending.Pop();
                files.AddRange(Directory.GetFiles(current, "*.lotnb"));
                foreach (string sub in Directory.GetDirectories(current))
                {
                    // Only sub-folders are checked for a leading dot; the starting directory is
                    // walked even if its own name starts with one.
                    if (!Path.GetFileName(sub).StartsWith(".", StringComparison.Ordinal))
                    {
                        pending.Push(sub);
                    }
                }
            }

            // Ordinal sorting gives the same order on every platform, and that order decides which
            // duplicate DedupeEntities keeps.
            files.Sort(StringComparer.Ordinal);
            return files.ToArray();
        }

        /// <summary>Parses every notebook under a directory into one result.</summary>
        public static LotnbParseResult ParseDirectory(string directory)
        {
            var result = new LotnbParseResult();
            foreach (string file in FindLotnbFiles(directory))
            {
                // Each file is parsed on its own, so a read or JSON error in one file only adds to
                // Errors and the other files still contribute entities.
                LotnbParseResult parsed = ParseFile(file);
                Merge(result, parsed);
            }

            return result;
        }

        /// <summary>Parses one notebook file; entities carry the file's path as their source.</summary>
        public static LotnbParseResult ParseFile(string path)
        {
            string json;
            try
            {
                json = File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                // A read failure becomes an error entry naming only the file, not its full path,
                // and an otherwise empty result.
                var failed = new LotnbParseResult();
                failed.Errors.Add($"Could not read '{Path.GetFileName(path)}': {ex.Message}");
                return failed;
            }

            return ParseJson(json, path);
        }

        /// <summary>Parses notebook JSON into entities sorted by type.</summary>
        public static LotnbParseResult ParseJson(string json, string? sourceFile = null)
        {
            var result = new LotnbParseResult();
            // Error messages name only the file, or "notebook" when no source is given, as in JSON
            // parsed from memory.
            string where = string.IsNullOrEmpty(sourceFile) ? "notebook" : Path.GetFileName(sourceFile);

            if (string.IsNullOrWhiteSpace(json))
            {
                result.Errors.Add($"Empty or null JSON in {where}.");
                return result;
            }

            List<LotnbCell>? cells;
            try
            {
                // A JSON value that is not an array of cells, such as an object, throws
                // JsonException here and is reported as invalid JSON.
                cells = JsonSerializer.Deserialize<List<LotnbCell>>(json, ReadOptions);
            }
            catch (JsonException ex)
            {
                result.Errors.Add($"Invalid JSON in {where}: {ex.Message}");
                return result;
            }

            // The JSON literal null deserializes to a null list and is reported the same way as
            // empty text.
            if (cells == null)
            {
                result.Errors.Add($"Empty or null JSON in {where}.");
                return result;
            }

            // The index i counts skipped cells too, so CellIndex matches the position
            // FindEntityCellIndex returns for the same file.
            for (int i = 0; i < cells.Count; i++)
            {
                LotnbCell cell = cells[i];
                // Markup is tested before language, so a kind 1 cell is skipped even when its
                // language is python.
                if (cell == null || string.IsNullOrWhiteSpace(cell.Value) || IsMarkup(cell))
                {
                    continue;
                }

                if (IsPython(cell))
                {
                    // A non-blank scriptName field wins over the comment; for example a field "
                    // pump_ctrl " gives pump_ctrl even if the code's comment names another script.
                    string? scriptName = !string.IsNullOrWhiteSpace(cell.ScriptName)
                        ? cell.ScriptName.Trim()
                        : FindScriptName(cell.Value);
                    if (string.IsNullOrEmpty(scriptName))
                    {
                        result.Errors.Add($"Cell {i} in {where}: Python cell is missing script name.");
                        continue;
                    }

                    // Content always carries a script-name comment: when none is found in the
                    // first ten lines, "# Script Name: <name>" is put in front, so the stored
                    // value from FormatPythonCellForStorage gets its header back.
                    result.PythonScripts.Add(new LotEntity
                    {
                        EntityType = LotEntityType.Python,
                        Name = scriptName,
                        Content = FindScriptName(cell.Value) != null
                            ? cell.Value
                            : $"# Script Name: {scriptName}\n{cell.Value}",
                        SourceFile = sourceFile,
                        CellIndex = i,
                        StartLine = 1
                    });
                    continue;
                }

                // A LOT cell can hold several DEFINE blocks; each becomes its own entity in the
                // list for its type, with the file and cell set here.
                foreach (LotEntity entity in ListCellEntities(cell.Value))
                {
                    entity.SourceFile = sourceFile;
                    entity.CellIndex = i;
                    ListFor(result, entity.EntityType).Add(entity);
                }
            }

            return result;
        }

        /// <summary>
        /// The DEFINE blocks of LOT text, in order. A block runs from its DEFINE line to the next one,
        /// trailing blank lines dropped; StartLine is the DEFINE line's number in the text (from 1).
        /// </summary>
        public static List<LotEntity> ListCellEntities(string text)
        {
            var entities = new List<LotEntity>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return entities;
            }

            // Windows line endings are folded to \n first, so line numbers and block contents are
            // the same whichever way the file was saved.
            string[] lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
            var starts = new List<(int Line, LotEntityType Type, string Name)>();
            for (int i = 0; i < lines.Length; i++)
            {
                // For example, the line DEFINE THING TEMPLATE "Pump A" matches with kind THING and
                // qname Pump A, and DEFINE model Tank gives kind model and name Tank; other lines
                // are block content.
                Match match = DefineLine.Match(lines[i]);
                if (!match.Success)
                {
                    continue;
                }

                string name = match.Groups["qname"].Success ? match.Groups["qname"].Value : match.Groups["name"].Value;
                starts.Add((i, TypeOfKeyword(match.Groups["kind"].Value), name));
            }

            for (int s = 0; s < starts.Count; s++)
            {
                int begin = starts[s].Line;
                // A block ends where the next DEFINE line starts, the last one at the end of the
                // text; text before the first DEFINE belongs to no entity.
                int end = s + 1 < starts.Count ? starts[s + 1].Line : lines.Length;
                while (end > begin + 1 && string.IsNullOrWhiteSpace(lines[end - 1]))
                {
                    end--;
                }

                // StartLine is 1-based, so the block starting at array index 3 gets StartLine 4;
                // ReplaceLotEntityBlock subtracts 1 to find it again.
                entities.Add(new LotEntity
                {
                    EntityType = starts[s].Type,
                    Name = starts[s].Name,
                    Content = string.Join("\n", lines, begin, end - begin),
                    StartLine = begin + 1
                });
            }

            return entities;
        }

        /// <summary>
        /// Keeps the first definition of each entity (type and name) across the result; later
        /// repeats are dropped and noted in Errors.
        /// </summary>
        public static void DedupeEntities(LotnbParseResult result)
        {
            // Each list holds one entity type, so matching by name within a list amounts to
            // matching by type and name.
            foreach (List<LotEntity> list in new[]
                     {
                         result.Models, result.Actions, result.Routes, result.Rules, result.PythonScripts,
                         result.Themes, result.Panels, result.Agents, result.Things
                     })
            {
                // Names compare without regard to case, so "Tank" and "TANK" count as the same
                // entity.
                var seen = new Dictionary<string, LotEntity>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < list.Count; i++)
                {
                    LotEntity entity = list[i];
                    // Entities without a name are neither tracked nor removed.
                    if (string.IsNullOrEmpty(entity.Name))
                    {
                        continue;
                    }

                    // The first entry in list order wins, which after ParseDirectory is the
                    // earliest file in path order, then the earliest cell.
                    if (seen.TryGetValue(entity.Name, out LotEntity? first))
                    {
                        result.Errors.Add(
                            $"Duplicate {entity.EntityType} '{entity.Name}' in {Describe(entity)} ignored; " +
                            $"the definition in {Describe(first)} is used.");
                        // Stepping i back after the removal makes the loop look at the entry that
                        // moved into this index.
                        list.RemoveAt(i);
                        i--;
                        continue;
                    }

                    seen[entity.Name] = entity;
                }
            }
        }

        /// <summary>
        /// Groups Thing definitions into load units: the Things of one notebook cell are added together,
        /// named after the first of them, in source order.
        /// </summary>
        public static List<LotEntity> GroupThingUnits(List<LotEntity> things)
        {
            var units = new List<LotEntity>();
            // A null list gives no units instead of throwing.
            if (things == null)
            {
                return units;
            }

            // Things are keyed by file and cell; a missing file counts as an empty string, so
            // Things parsed without a source share units by cell index only.
            var byCell = new Dictionary<(string File, int Cell), LotEntity>();
            foreach (LotEntity thing in things)
            {
                var key = (thing.SourceFile ?? string.Empty, thing.CellIndex);
                if (byCell.TryGetValue(key, out LotEntity? unit))
                {
                    // Later Things of the same cell are appended after a blank line, keeping the
                    // unit's name and StartLine from the first Thing.
                    unit.Content = unit.Content + "\n\n" + thing.Content;
                    continue;
                }

                // The unit is a new entity, so appending content to it leaves the Things passed in
                // unchanged.
                unit = new LotEntity
                {
                    EntityType = LotEntityType.Thing,
                    Name = thing.Name,
                    Content = thing.Content,
                    SourceFile = thing.SourceFile,
                    CellIndex = thing.CellIndex,
                    StartLine = thing.StartLine
                };
                byCell[key] = unit;
                units.Add(unit);
            }

            return units;
        }

        /// <summary>The index of the first cell of a notebook file that defines the entity, or -1.</summary>
        public static int FindEntityCellIndex(string filePath, LotEntityType entityType, string entityName)
        {
            // A missing, unreadable or malformed file gives -1, the same as a file that does not
            // define the entity.
            List<LotnbCell>? cells = TryReadCells(filePath);
            if (cells == null)
            {
                return -1;
            }

            for (int i = 0; i < cells.Count; i++)
            {
                if (CellDefinesEntity(cells[i], entityType, entityName))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>Whether a cell defines the entity: a Python cell by its script name, a LOT cell by a DEFINE block.</summary>
        public static bool CellDefinesEntity(LotnbCell cell, LotEntityType entityType, string entityName)
        {
            if (cell == null || string.IsNullOrEmpty(entityName) || string.IsNullOrWhiteSpace(cell.Value) || IsMarkup(cell))
            {
                return false;
            }

            if (IsPython(cell))
            {
                // The name is resolved as ParseJson does, scriptName field first, then the comment
                // in the first ten lines.
                string? scriptName = !string.IsNullOrWhiteSpace(cell.ScriptName) ? cell.ScriptName.Trim() : FindScriptName(cell.Value);
                return entityType == LotEntityType.Python
                       && string.Equals(scriptName, entityName, StringComparison.OrdinalIgnoreCase);
            }

            // A LOT cell matches only on the same entity type, so a MODEL and a RULE with the same
            // name are told apart; names compare without regard to case.
            return ListCellEntities(cell.Value).Any(entity => entity.EntityType == entityType
                && string.Equals(entity.Name, entityName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Reads a notebook's cells; null when the file is missing or not a cell array.</summary>
        public static List<LotnbCell>? TryReadCells(string filePath)
        {
            try
            {
                // A missing file is answered without an exception; any other failure, malformed
                // JSON included, is caught below and also gives null.
                if (!File.Exists(filePath))
                {
                    return null;
                }

                return DeserializeCells(File.ReadAllText(filePath));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The cells of notebook JSON (empty text gives no cells; malformed JSON throws).</summary>
        public static List<LotnbCell> DeserializeCells(string json)
        {
            // Blank text is read as an empty notebook rather than an error.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<LotnbCell>();
            }

            // The JSON literal null also gives an empty list, so callers never receive null from
            // here.
            return JsonSerializer.Deserialize<List<LotnbCell>>(json, ReadOptions) ?? new List<LotnbCell>();
        }

        /// <summary>Notebook JSON for cells, in the layout the notebook files use.</summary>
        public static string SerializeCells(List<LotnbCell> cells)
        {
            // A null list is written as an empty array, "[]".
            return JsonSerializer.Serialize(cells ?? new List<LotnbCell>(), WriteOptions);
        }

        /// <summary>
        /// Splits Python source for a notebook cell: the name from its "# Script Name:" comment goes to
        /// the cell's scriptName field and the comment line leaves the stored value.
        /// </summary>
        public static (string ScriptName, string Value) FormatPythonCellForStorage(string content)
        {
            // Unlike FindScriptName, every line is searched here, not just the first ten.
            string text = (content ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal);
            List<string> lines = text.Split('\n').ToList();
            for (int i = 0; i < lines.Count; i++)
            {
                Match match = ScriptNameComment.Match(lines[i]);
                if (match.Success)
                {
                    // Only the first matching comment is removed; Trim('\n') then drops the
                    // leading and trailing newlines left around the stored value.
                    lines.RemoveAt(i);
                    return (match.Groups[1].Value, string.Join("\n", lines).Trim('\n'));
                }
            }

            // Without a comment the name is empty and the text comes back with \n line endings but
            // otherwise unchanged.
            return (string.Empty, text);
        }

        /// <summary>
        /// Replaces the DEFINE block of one entity in LOT cell text with new content, leaving the other
        /// blocks as they are; when the cell does not define it, the new content is appended.
        /// </summary>
        public static string ReplaceLotEntityBlock(string cellValue, LotEntityType entityType, string entityName, string newContent)
        {
            // Both inputs are folded to \n so the line split below lines up with the StartLine
            // values ListCellEntities gives for the same text.
            string text = (cellValue ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal);
            string replacement = (newContent ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).TrimEnd('\n');
            List<LotEntity> entities = ListCellEntities(text);
            LotEntity? target = entities.FirstOrDefault(entity => entity.EntityType == entityType
                && string.Equals(entity.Name, entityName, StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                // Appending keeps the existing text and puts a blank line before the new block; in
                // an empty cell the new content becomes the whole value.
                return string.IsNullOrWhiteSpace(text) ? replacement : text.TrimEnd('\n') + "\n\n" + replacement;
            }

            string[] lines = text.Split('\n');
            // begin is the 0-based index of the DEFINE line, from the 1-based StartLine.
            int begin = target.StartLine - 1;
            // The count comes from the block's content, whose trailing blank lines were trimmed,
            // so blank lines between this block and the next are kept.
            int count = target.Content.Split('\n').Length;
            var rebuilt = new List<string>(lines.Length);
            rebuilt.AddRange(lines.Take(begin));
            rebuilt.Add(replacement);
            // Lines before the block, including text above the first DEFINE, and the lines after
            // it stay as they were.
            rebuilt.AddRange(lines.Skip(begin + count));
            return string.Join("\n", rebuilt);
        }

        private static bool IsPython(LotnbCell cell) =>
            string.Equals(cell.Language, "python", StringComparison.OrdinalIgnoreCase);

        /// <summary>Markup (kind 1, or a markdown cell) holds notes, not definitions.</summary>
        private static bool IsMarkup(LotnbCell cell) =>
            cell.Kind == 1 || string.Equals(cell.Language, "markdown", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only the first ten lines are searched, so a script-name comment further down is not
        /// found here.
        /// </summary>
        private static string? FindScriptName(string code)
        {
            foreach (string line in (code ?? string.Empty).Split('\n').Take(10))
            {
                Match match = ScriptNameComment.Match(line);
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }

            return null;
        }

        /// <summary>
        /// THEME_VARIANT and THEME have no case of their own and fall to Theme through the default;
        /// ROUTE and CONNECTOR share Route, PANEL and VISU share Panel.
        /// </summary>
        private static LotEntityType TypeOfKeyword(string keyword) => keyword.ToUpperInvariant() switch
        {
            "MODEL" => LotEntityType.Model,
            "ACTION" => LotEntityType.Action,
            "ROUTE" or "CONNECTOR" => LotEntityType.Route,
            "RULE" => LotEntityType.Rule,
            "AGENT" => LotEntityType.Agent,
            "THING" => LotEntityType.Thing,
            "PANEL" or "VISU" => LotEntityType.Panel,
            _ => LotEntityType.Theme
        };

        /// <summary>
        /// Any type without a case, Thing included, goes into Things.
        /// </summary>
        private static List<LotEntity> ListFor(LotnbParseResult result, LotEntityType type) => type switch
        {
            LotEntityType.Model => result.Models,
            LotEntityType.Action => result.Actions,
            LotEntityType.Route => result.Routes,
            LotEntityType.Rule => result.Rules,
            LotEntityType.Python => result.PythonScripts,
            LotEntityType.Theme => result.Themes,
            LotEntityType.Panel => result.Panels,
            LotEntityType.Agent => result.Agents,
            _ => result.Things
        };

        /// <summary>
        /// Lists are appended in place, keeping each file's entries after those of earlier files.
        /// </summary>
        private static void Merge(LotnbParseResult into, LotnbParseResult from)
        {
            into.Models.AddRange(from.Models);
            into.Actions.AddRange(from.Actions);
            into.Routes.AddRange(from.Routes);
            into.Rules.AddRange(from.Rules);
            into.PythonScripts.AddRange(from.PythonScripts);
            into.Themes.AddRange(from.Themes);
            into.Panels.AddRange(from.Panels);
            into.Agents.AddRange(from.Agents);
            into.Things.AddRange(from.Things);
            into.Errors.AddRange(from.Errors);
        }

        /// <summary>
        /// Names an entity's place as file name (or "notebook") and cell index for the duplicate
        /// messages.
        /// </summary>
        private static string Describe(LotEntity entity) =>
            $"{(string.IsNullOrEmpty(entity.SourceFile) ? "notebook" : Path.GetFileName(entity.SourceFile))} cell {entity.CellIndex}";
    }
}
