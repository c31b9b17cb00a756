/*
 * Array literal node whose item nodes are also its traversal children.
 */
using System.Collections.Generic;

namespace TalroTix.LOT
{
    public class ArrayExpression : ASTNode
    {
        public List<ASTNode> Items { get; set; } = new List<ASTNode>();

        public override IEnumerable<ASTNode> GetChildren() => Items;
    }
}
