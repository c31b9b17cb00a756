using System.Collections.Generic;
using System.Linq;

namespace TalroTix.LOT
{
    /// <summary>
    /// Abstract Syntax Tree Nodes
    /// </summary>
    public abstract class ASTNode
    {
        /// <summary>
        /// Every node starts with its own holder typed None; nodes that pin a type overwrite its
        /// Type.
        /// </summary>
        public ExpressionVarHolder Acumulator { get; set; } = new(ExpressionVarHolder.KeywordType.None);

        /// <summary>
        /// Source line of the statement this node was parsed from. Zero when unknown;
        /// diagnostics then omit the location rather than print a wrong one.
        /// </summary>
        public int SourceLine { get; set; }

        /// <summary>
        /// The node's direct AST children (statements, operands, index and argument
        /// expressions) — an unconditional child walk, for checks that must look
        /// INSIDE compound statements (IF/ELSE, FOR, WHILE, call arguments).
        /// </summary>
        public virtual IEnumerable<ASTNode> GetChildren() => Enumerable.Empty<ASTNode>();
    }
}
