using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace TalroTix.LOT
{
    /// <summary>'IS' payload type checks: whether the payload (or <see cref="Source"/>) is
    /// shaped as the checked type; 'CURRENT PAYLOAD IS MODEL' compares the incoming
    /// route's model kind.</summary>
    public class PayloadTypeCheckExpression : ASTNode
    {
        /// <summary>
        /// Null means the check runs against the current payload.
        /// </summary>
        public ASTNode? Source { get; set; }
        public bool IsProto { get; set; }                        // CURRENT PROTO PAYLOAD IS proto_type
        /// <summary>
        /// Type checked by the bare-type form.
        /// </summary>
        public ExpressionVarHolder.KeywordType LotType { get; set; }  // bare-type form maps to OBJECT/ARRAY/TIME
        /// <summary>
        /// Defaults to the TYPE(expr) format-check form; the parser clears it for other forms.
        /// </summary>
        public bool IsFormatCheck { get; set; } = true;            // CURRENT PAYLOAD IS TYPE(expr)

        /// <summary>
        /// Only Source is a child; the flags and type are not nodes.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Source != null) yield return Source;
        }
    }
}
