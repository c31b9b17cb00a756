/*
 * Assignment node that pairs a target token with a value expression and optional transformation
 * nodes. The type set by an explicit declaration stays null unless one is given.
 */
using System.Collections.Generic;

namespace TalroTix.LOT
{
    public class AssignmentExpression : ASTNode
    {
        public Token Identifier { get; set; }
        public List<TransformationNode> Transformations { get; set; } = new();
        public ASTNode Value { get; set; }
        public ExpressionVarHolder.KeywordType? ExplicitSetType { get; set; } = null;

        public override IEnumerable<ASTNode> GetChildren()
        {
            // The value comes first, then the transformations in list order. A null value or list
            // is skipped, so the result may be empty.
            var children = new List<ASTNode>();
            if (Value != null) children.Add(Value);
            if (Transformations != null) children.AddRange(Transformations);
            return children;
        }
    }
}
