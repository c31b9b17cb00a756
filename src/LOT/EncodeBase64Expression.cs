using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace TalroTix.LOT
{
   /// <summary>ENCODE(BASE64, expr) (spec 29.1.0.5): a STRING's UTF-8
   /// bytes -> base64 STRING; a BYTES value -> base64 STRING (its exact image). An
   /// empty payload is a CODEC_FAILURE (spec 29.3.6).</summary>
   public class EncodeBase64Expression : ASTNode
   {
        /// <summary>
        /// Expression whose value is encoded; null means there is nothing to walk into.
        /// </summary>
        public ASTNode? Source {get;set;}
        /// <summary>
        /// Yields Source when present, so checks reach the encoded expression.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Source != null) yield return Source;
        }
   }
}
