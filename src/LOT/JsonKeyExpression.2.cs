namespace TalroTix.LOT
{
    /// <summary>
    /// Only one of JsonPath and JsonPathNode is expected to be set.
    /// </summary>
    public class JsonKeyExpression : ASTNode
    {
        public string JsonPath { get; set; }  // Legacy: Direct path without quotes
        public ASTNode JsonPathNode { get; set; }  // New: Expression that evaluates to path
        public ASTNode Source { get; set; } = null; // Source is the payload
        public ExpressionVarHolder.KeywordType SpecificType { get; set; } = ExpressionVarHolder.KeywordType.None; // Expected data type
    }

}
