/*
 * Regex match node with a source and a pattern, where Negate marks NOT MATCHES. Traversal yields
 * the source first and skips null parts.
 */
using System.Collections.Generic;

namespace TalroTix.LOT
{
    public class RegexMatchExpression : ASTNode
    {
        public ASTNode Source { get; set; }
        public ASTNode Pattern { get; set; }
        public bool Negate { get; set; } // true for NOT MATCHES

        public override IEnumerable<ASTNode> GetChildren()
        {
            if (Source != null) yield return Source;
            if (Pattern != null) yield return Pattern;
        }
    }
}
