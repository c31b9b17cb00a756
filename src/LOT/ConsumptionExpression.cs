/*
 * Pairs an identifier token with a raw string value and has no traversal children.
 */
namespace TalroTix.LOT
{
    public class ConsumptionExpression : ASTNode
    {
        public Token Identifier { get; set; }
        public string Value { get; set; }
    }
}
