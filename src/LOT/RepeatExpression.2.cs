using System.Collections.Generic;

namespace TalroTix.LOT
{
    /// <summary>
    /// The repeat count may be a number node or a variable node.
    /// </summary>
    public class RepeatExpression : ASTNode
    {
        public ASTNode RepeatCount { get; set; } // Pode ser número ou variável
        public List<ASTNode> Body { get; set; }  // O que será repetido

        /// <summary>
        /// The body list is stored by reference, not copied.
        /// </summary>
        public RepeatExpression(ASTNode repeatCount, List<ASTNode> body)
        {
            this.RepeatCount = repeatCount;
            this.Body = body;
        }
    }

}
