/*
 * Unary operator node. Its operand is the only traversal child, and a null operand yields none.
 */
using System.Collections.Generic;

namespace TalroTix.LOT
{
    public class UnaryOperationExpression : ASTNode
    {
        public TokenType Operator { get; set; }
        public ASTNode Operand { get; set; }

        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Operand != null) yield return Operand;
        }
    }
}
