using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.LOT
{
    /// <summary>Bare payload reference (spec 15.1). With <see cref="SpecificType"/> set it is
    /// [CURRENT] PAYLOAD AS a pinned type (spec 15.4, 15.8), which also types the
    /// accumulator.</summary>
    public class PayloadExpression : ASTNode
    {
        /// <summary>
        /// Backing field; defaults to None.
        /// </summary>
        private ExpressionVarHolder.KeywordType _specificType;
        /// <summary>
        /// Setting None keeps the accumulator type; any other value also sets Acumulator.Type.
        /// </summary>
        public ExpressionVarHolder.KeywordType SpecificType 
        {
            get => _specificType;
            set {
                _specificType = value;
                // Guard keeps an earlier pinned accumulator type when None is assigned later.
                if (value != ExpressionVarHolder.KeywordType.None)
                    Acumulator.Type = value;
            }
        }

        /// <summary>The route or dataview the payload belongs to; null = the
        /// current route.</summary>
        public string? Topic { get; set; }
    }    
}
