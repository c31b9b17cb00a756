/*
 * Holds the settings for one fetch: model, connection and table names, a column list defaulting to
 * "*", and ordering, limit and condition text defaulting to empty.
 */
namespace TalroTix.Models
{
    /// <summary>
    /// Fetch Model based on which query is created
    /// </summary>
    public class ModelFetchDefinition
    {
        public string ModelName { get; set; }
        public string ConnectionName { get; set; }
        public string TableName { get; set; }
        /// <summary>
        /// ModelName Order with TableName Items gives Fetch_Order_Items.
        /// </summary>
        public string FunctionName => "Fetch_" + ModelName + "_" + TableName;
        public string Columns { get; set; } = "*";
        public string OrderBy { get; set; } = "";
        public string Limit { get; set; } = "";
        public string Condition { get; set; } = "";
    }

}
