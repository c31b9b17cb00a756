/*
 * Pairs a string key with a value expression. The value is not exposed as a child.
 */
namespace TalroTix.LOT
{
    public class KeyValuePairNode : ASTNode
    {
        public string Key { get; set; }
        public ASTNode Value { get; set; }
    }

   
}
