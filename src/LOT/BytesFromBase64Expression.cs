using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace TalroTix.LOT
{
   /// <summary>BYTES FROM BASE64(expr) (spec 29.1.0.6): the STRING's
   /// characters are base64 DATA, not text. Malformed input is a RECEIVE_FAILURE
   /// (spec 29.3.6); a non-STRING operand is TYPE_MISMATCH.</summary>
   public class BytesFromBase64Expression : ASTNode
   {
        /// <summary>
        /// Expression supplying the base64 text; null means there is nothing to walk into.
        /// </summary>
        public ASTNode? Source {get;set;}
        /// <summary>
        /// Yields Source when present, so checks reach the decoded expression.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Source != null) yield return Source;
        }
   }
}
