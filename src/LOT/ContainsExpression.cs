namespace TalroTix.LOT
{
    public class ContainsExpression : ASTNode
    {
        /// <summary>
        /// Value is used only by MATCHES.
        /// </summary>
        public ASTNode Object { get; set; } // The object (e.g., topic, array)
        public ASTNode Item { get; set; } // The item to check for containment
        public ASTNode Value { get; set; } // The value for MATCHES

    }
}
