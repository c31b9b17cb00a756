using System.Collections.Generic;

namespace TalroTix.LOT
{
    /// <summary>
    /// AST node for "BUFFER ... FROM PAYLOAD": reads the payload as raw bytes at runtime
    /// (image/video/audio pipelines).
    /// </summary>
    public class BytesFromBase64Expression : ASTNode
    {
        /// <summary>Optional source expression; defaults to __payload__.</summary>
        public ASTNode Source { get; set; }

        /// <summary>
        /// A null Source yields no children; the payload default is then applied elsewhere.
        /// </summary>
        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Source != null)
                yield return Source;
        }
    }
}
