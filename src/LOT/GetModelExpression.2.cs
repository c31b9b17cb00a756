/*
 * Model lookup node made of model and route names plus field conditions. Each condition compares a
 * named field, through an operator, with a value expression. Neither type overrides child listing,
 * so walkers see no children.
 */
using System.Collections.Generic;

namespace TalroTix.LOT
{
    public class GetModelExpression : ASTNode
    {
        public string ModelName { get; set; }
        public string RouteName { get; set; }
        public List<ModelFieldCondition> Conditions { get; set; } = new List<ModelFieldCondition>();
    }

    public class ModelFieldCondition : ASTNode
    {
        public string FieldName { get; set; }
        public TokenType Operator { get; set; }
        public ASTNode Value { get; set; }
    }
}
