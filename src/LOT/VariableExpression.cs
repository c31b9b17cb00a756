/*
 * Names a variable by a single string and has no traversal children.
 */
namespace TalroTix.LOT
{
    public class VariableExpression : ASTNode
    {
        public string Name { get; set; } // format: VARIABLE.name
    }
}
