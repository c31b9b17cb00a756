/*
 * A loop node holding the loop variable's name, the expression to iterate and the list of body
 * statements.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace TalroTix.LOT
{
    public class ForEachStatement : ASTNode
    {
        public string VariableName { get; set; } = "";
        public ASTNode? Iterable { get; set; }
        public List<ASTNode> Body { get; set; } = new List<ASTNode>();
        /// <summary>
        /// Yields the iterable first, then the body statements in order, skipping null entries and
        /// tolerating a null Iterable or Body.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Iterable != null) yield return Iterable;
            if (Body != null) foreach (var s in Body) if (s != null) yield return s;
        }
    }
    
}
