namespace TalroTix.LOT
{
    public class LiteralExpression:ASTNode
    {
        public Token Value { get; set; }
        /// <summary>
        /// isEmpty and isNull mark condition operands that carry no Value token.
        /// </summary>
        public bool isEmpty { get; set; } = false; // Indicates if the expression is empty, used for conditions
        public bool isNull { get; set; } = false; // Indicates if the expression is null, used for conditions
    }
}
