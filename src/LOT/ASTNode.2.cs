using System.Collections.Generic;
using System.Linq;

namespace TalroTix.LOT
{
  
    /// <summary>
    /// Every node starts with an accumulator of type None, and that accumulator is never shared
    /// between nodes.
    /// </summary>
    public abstract class ASTNode
    {
        public int SourceLine { get; set; }
        /// <summary>
        /// GetExpression and PayloadExpression update Type here whenever they receive a specific
        /// type.
        /// </summary>
        public ExpressionVarHolder Acumulator { get; set; } = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.None);

        /// <summary>
        /// Returns the child nodes of this node in a single, uniform way. This lets tree-traversal
        /// code walk the AST without a bespoke <c>case</c> per node type.
        ///
        /// <para><b>Safe-by-default:</b> the base implementation returns an EMPTY sequence, so node
        /// types that do not declare their children keep that behaviour.</para>
        /// </summary>
        public virtual IEnumerable<ASTNode> GetChildren() => Enumerable.Empty<ASTNode>();
    }
}
