/*
 * An AST node holding two operand subtrees and the operator token that joins them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace TalroTix.LOT
{
    public class BinaryExpression : ASTNode
    {
        public ASTNode Left { get; set; } = default!;
        public TokenType Operator { get; set; }
        public ASTNode Right { get; set; } = default!;
        /// <summary>
        /// Returns both operands in source order, Left before Right.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren() => new[] { Left, Right };
    }
}
