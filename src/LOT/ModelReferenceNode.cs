/*
 * Refers to a model by name only and carries no child nodes.
 */
namespace TalroTix.LOT
{
    public class ModelReferenceNode : ASTNode
    {
        public string ModelName { get; set; }
    }
}
