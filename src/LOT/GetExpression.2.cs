/*
 * GET node holding a topic expression and a requested type. Setting any type other than None also
 * copies it onto the inherited accumulator.
 */
namespace TalroTix.LOT
{
    public class GetExpression : ASTNode
    {
        public ASTNode TopicExpr { get; set; } // Arbitrary expression that evaluates to the topic
        private ExpressionVarHolder.KeywordType _specificType = ExpressionVarHolder.KeywordType.None;

        public ExpressionVarHolder.KeywordType SpecificType
        {
            get => _specificType;
            set
            {
                _specificType = value;
                // Setting None leaves the accumulator's existing type untouched, so clearing this
                // type never resets it.
                if (value != ExpressionVarHolder.KeywordType.None)
                {
                    Acumulator.Type = value; // Sync parent with child
                }
            }
        }
    }
}
