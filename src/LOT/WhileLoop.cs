using System.Collections.Generic;

namespace TalroTix.LOT
{
    /// <summary> 
    /// Arbitrary while loop (this add a massive breake of backcompatibility with current language compilers). 
    /// If you are changing the compilers the commands and keywords config shoul dbe modified to reflecto such change.
    /// </summary>
    public class WhileStatement : ASTNode
    {
        /// <summary>
        /// Null is allowed; the child walk then yields only the body.
        /// </summary>
        public ASTNode? Condition { get; set; }
        public List<ASTNode> Body { get; set; } = new List<ASTNode>();
        /// <summary>
        /// The condition is yielded before body statements; null body entries are skipped.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Condition != null) yield return Condition;
            if (Body != null) foreach (var s in Body) if (s != null) yield return s;
        }
    }

    /// <summary>
    /// Leaves the innermost enclosing loop.
    /// </summary>
    public class BreakStatement : ASTNode
    {
    }

    /// <summary>
    /// Skips to the next iteration of the innermost enclosing loop.
    /// </summary>
    public class ContinueStatement : ASTNode
    {
    }
}
