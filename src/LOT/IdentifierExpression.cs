/*
 * Wraps a single identifier token and has no traversal children.
 */
namespace TalroTix.LOT
{
    public class IdentifierExpression : ASTNode
    {
        public Token Token { get; set; }
    }
}
