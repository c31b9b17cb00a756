/*
 * Mutable holder for a table name, a payload string and named ModelField entries.
 */
using static TalroTix.LOT.ModelProvider;
using LiteDB;

namespace TalroTix.Routes
{
    public class SQLData
    {
        public string TableName { get; set; }
        public string Payload { get; set; }
        public Dictionary<string, ModelField> Fields { get; set; }
    }
}
