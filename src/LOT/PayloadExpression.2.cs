/*
 * Payload read node with an optional topic and a requested type. Setting any type other than None
 * also makes it the accumulator type.
 */
using static TalroTix.LOT.ExpressionVarHolder;

namespace TalroTix.LOT
{

    public class PayloadExpression:ASTNode
    {
       
        private KeywordType _specificType = KeywordType.None;
        public KeywordType SpecificType
        {
            get => _specificType;
            set
            {
                _specificType = value;
                // Setting None keeps the accumulator's previous type instead of clearing it.
                if (value != KeywordType.None)
                {
                    Acumulator.Type = value; // Sync parent with child
                }
            }
        }
        public string? Topic { get; set; } = null;

    }

}
