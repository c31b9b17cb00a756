/*
 * Holds the data shapes for .lotnb notebook parsing: LotnbCell is a cell read by System.Text.Json
 * that keeps unmodeled properties in Extra, LotEntity is one extracted item with its source file,
 * cell index and start line, and LotnbParseResult groups entities into nine category lists plus a
 * list of error messages.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalroTix.Projects
{
    /// <summary>
    /// A single cell from a .lotnb notebook file.
    /// </summary>
    public class LotnbCell
    {
        public int Kind { get; set; }
        public string Language { get; set; }
        public string Value { get; set; }

        public string ScriptName { get; set; }

        /// <summary>
        /// Captures any extra cell properties that are not explicitly modeled.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; }
    }

    public class LotEntity
    {
        public LotEntityType EntityType { get; set; }
        public string Name { get; set; }
        public string Content { get; set; }
        public string SourceFile { get; set; }
        public int CellIndex { get; set; }
        /// <summary>
        /// Defaults to 1 rather than 0, so an entity whose position is never set points at the
        /// first line.
        /// </summary>
        public int StartLine { get; set; } = 1;
    }

    public class LotnbParseResult
    {
        public List<LotEntity> Models { get; set; } = new List<LotEntity>();
        public List<LotEntity> Actions { get; set; } = new List<LotEntity>();
        public List<LotEntity> Routes { get; set; } = new List<LotEntity>();
        public List<LotEntity> Rules { get; set; } = new List<LotEntity>();
        public List<LotEntity> PythonScripts { get; set; } = new List<LotEntity>();
        public List<LotEntity> Themes { get; set; } = new List<LotEntity>();
        public List<LotEntity> Panels { get; set; } = new List<LotEntity>();
        public List<LotEntity> Agents { get; set; } = new List<LotEntity>();
        public List<LotEntity> Things { get; set; } = new List<LotEntity>();
        public List<string> Errors { get; set; } = new List<string>();

        /// <summary>
        /// Recomputed on every read from the nine entity lists; Errors is not counted.
        /// </summary>
        public int TotalEntities =>
            Models.Count + Actions.Count + Routes.Count + Rules.Count + 
            PythonScripts.Count + Themes.Count + Panels.Count + Agents.Count + Things.Count;

        /// <summary>
        /// Returns a new list, presized to TotalEntities, holding the same entity objects; Agents
        /// comes right after Routes here rather than after Panels as declared, so callers see that
        /// order.
        /// </summary>
        public List<LotEntity> AllEntities()
        {
            var list = new List<LotEntity>(TotalEntities);
            list.AddRange(Models);
            list.AddRange(Actions);
            list.AddRange(Routes);
            list.AddRange(Agents);
            list.AddRange(Rules);
            list.AddRange(PythonScripts);
            list.AddRange(Themes);
            list.AddRange(Panels);
            list.AddRange(Things);
            return list;
        }
    }
}
