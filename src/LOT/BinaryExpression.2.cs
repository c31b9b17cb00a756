/*
 * Binary operator node whose traversal always yields Left, then Right.
 */
using System.Collections.Generic;

namespace TalroTix.LOT
{
    public class BinaryExpression : ASTNode
    {
        public ASTNode Left { get; set; }
        public TokenType Operator { get; set; }
        public ASTNode Right { get; set; }

        /// <summary>
        /// Null sides are returned as they are, not skipped.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren() => new[] { Left, Right };
    }
}
