/*
 * Trigger node with mapping and data expressions and a target route name.
 */
namespace TalroTix.LOT
{
    public class TriggerStatement : ASTNode
    {
        public ASTNode Mapping { get; set; }
        public ASTNode Data { get; set; }
        public string TargetRoute { get; set; }
    }
}
