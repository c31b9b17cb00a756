using System.Collections.Generic;
using Newtonsoft.Json;

namespace TalroTix.LOT
{
    /// <summary>A 'DEL' statement (2.10.2): "DEL" JsonMemberExpression deletes one data
    /// member; "DEL" json.shape.path fully-qualified deletes a whole model value.
    /// The target is a JsonMemberExpression node.</summary>
    public class JsonDeleteStatement : ASTNode
    {
        /// <summary>
        /// Null target is allowed; the child walk then yields nothing.
        /// </summary>
        public JsonMemberExpression? Target {get;set;}
        /// <summary>
        /// The child walk reaches the target member expression and, through it, its Source.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Target != null) yield return Target;
        }
    }
}
