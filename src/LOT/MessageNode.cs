/*
 * Message object built from key/value pair nodes. The pairs are not listed as children.
 */
using System.Collections.Generic;

namespace TalroTix.LOT
{
    public class MessageNode : ASTNode
    {
        public List<KeyValuePairNode> Pairs { get; set; } = new List<KeyValuePairNode>();
    }

    
}
