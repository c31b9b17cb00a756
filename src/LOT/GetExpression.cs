/*
 * A read node for a topic expression whose optional pinned type is copied into the inherited
 * accumulator when assigned.
 */
using Newtonsoft.Json;

namespace TalroTix.LOT
{
    public class GetExpression : ASTNode
    {
        public ASTNode TopicExpr { get; set; } = default!;
        /// <summary>Optional pinned read type (OBJECT/MODEL); when set it also types the accumulator.</summary>
        public ExpressionVarHolder.KeywordType SpecificType 
        {
            get => _specificType;
            set {
                _specificType = value;
                // Assigning None leaves the accumulator's type as it was, so clearing the pin does
                // not reset a type set earlier.
                if (value != ExpressionVarHolder.KeywordType.None)
                {
                    Acumulator.Type = value;
                }
            }
        }
        private ExpressionVarHolder.KeywordType _specificType;
    }
}
