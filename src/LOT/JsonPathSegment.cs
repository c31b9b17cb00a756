using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalroTix.LOT
{
    /// <summary>One member segment of a JSON member path — a plain key plus indices; IsQuoted marks a quoted key.</summary>
    public class JsonPathSegment
    {
        /// <summary>
        /// A segment with an empty key and no indices renders as an empty part.
        /// </summary>
        public string Key {get;set;} = string.Empty;
        /// <summary>
        /// Indices follow the key in order; for example a[1][2] gives Indices 1 and 2.
        /// </summary>
        public System.Collections.Generic.List<int> Indices {get;set;} = new();
        /// <summary>
        /// Whether the key was written in quotes.
        /// </summary>
        public bool IsQuoted {get;set;}
    }
}
