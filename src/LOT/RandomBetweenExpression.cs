/*
 * Random value node with a data type name and bounds. Without explicit bounds it defaults to INT
 * between the literals 0 and 1.
 */
using System.Collections.Generic;

namespace TalroTix.LOT
{
    public class RandomBetweenExpression : ASTNode
    {
        public string DataType { get; set; } = "INT";
        public ASTNode MinValue { get; set; } = new LiteralExpression() { Value = new Token(TokenType.NUMBER, "0") };
        public ASTNode MaxValue { get; set; } = new LiteralExpression() { Value = new Token(TokenType.NUMBER, "1") };

        /// <summary>
        /// Both bounds are always yielded, min before max.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren() => new[] { MinValue, MaxValue };
    }
}
