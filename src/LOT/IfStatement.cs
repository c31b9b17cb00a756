/*
 * Conditional node with true and false statement lists and an optional chained else-if node, so
 * that else-if chains nest as IfStatements.
 */
using System.Collections.Generic;

namespace TalroTix.LOT
{
    public class IfStatement : ASTNode
    {
        public ASTNode Condition { get; set; } // Support for expressions like VARIABLE.charge < 90
        public List<ASTNode> TrueBody { get; set; } = new();  // initialized by default
        public List<ASTNode> FalseBody { get; set; } = new(); // initialized by default
    	public IfStatement ElseIfStatement { get; set; } = null;

        // GetChildren override to include Condition
        public override IEnumerable<ASTNode> GetChildren()
        {
            // The order is condition, true body, else-if node, then false body. The true body is
            // added without a null check, so it must never be set to null, while a null condition,
            // else-if or false body is skipped.
            var children = new List<ASTNode>();
            if (Condition != null) children.Add(Condition);
            children.AddRange(TrueBody);
            if (ElseIfStatement != null) children.Add(ElseIfStatement);
            if (FalseBody != null) children.AddRange(FalseBody);
            return children;
        }
    }	


}
