using System.Collections.Generic;

namespace TalroTix.LOT
{
    /// <summary>
    /// AST node that represents "ENCODE &lt;expr&gt; IN BASE64".
    /// The source expression is evaluated at runtime and the resulting value
    /// is converted to its Base64 representation.
    /// </summary>
    public class EncodeBase64Expression : ASTNode
    {
        /// <summary>The expression whose value will be Base64-encoded.</summary>
        public ASTNode Source { get; set; }

        /// <summary>
        /// Yields nothing when Source is null, so walkers never see a null child.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Source != null)
                yield return Source;
        }
    }
}
